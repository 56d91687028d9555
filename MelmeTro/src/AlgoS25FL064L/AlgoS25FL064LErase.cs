//******************************************************************************
//Cypress AlgoS25FL064LErase
//******************************************************************************
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL064L
{
    /// <summary>
    /// AlgoS25FL064L Erase:
    /// 1) Erases the user area in 64 Kbyte sectors, eight sectors per command
    /// 2) Erases each security register that is not locked
    /// </summary>
    [Serializable]
    public class AlgoS25FL064LErase : IRun
  {
    private bool _enabled = true;

    #region Private Fields
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    private uint _numberOfOtpPages;
    private IAlgoFpgaV04 _apiV04 = null;
    private AlgoS25FL064LAlgorithmSettings _parms = null;

    #endregion 

    #region Constructors
    /// <summary>
    /// AlgoS25FL064LErase constructor
    /// </summary>
    public AlgoS25FL064LErase(IAlgoFpgaV04 apiV04, AlgoS25FL064LAlgorithmSettings parms, uint numberOfOtpPages)
    {
      this._apiV04 = apiV04;
      this._parms = parms;
      _numberOfOtpPages = numberOfOtpPages;
    }

    #endregion

    #region Properties
    public bool Optional
    {
      get { return true; }
    }

    /// <summary>
    /// Enables or disables AlgoS25FL064LErase.
    /// </summary>
    public bool Enabled
    {
      get { return this._enabled; }
      set { this._enabled = value; }
    }

    /// <summary>
    /// Gets the name of AlgoS25FL064LErase.
    /// </summary>
    public string Name
    {
      get { return "S25FL064L-Erase"; }
    }

    /// <summary>
    /// Determines if AlgoS25FL064LErase modifies the device.
    /// Setting this flag to true, will disable the read back buffer verification...
    /// </summary>
    public bool ModifiesDevice
    {
      get { return true; }
    }

    /// <summary>
    /// Returns false so AlgoS25FL064LErase is not run serially
    /// </summary>
    public bool RunSerial
    {
      get { return false; }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Runs AlgoS25FL064LErase.
    /// </summary>
    public void Run()
    {
      // this command has the 4 byte address area for a larger device (not sure would work on this device with overflow address 
      Console.WriteLine(" *** Device Erase Operation() - 64k Command ");
      // Uses 4 address cycles and passes a sector count of 8 with a 64 KB step on each call.
      var eraseSectorParms = new SQspiCommandParameters(
        "Erase Command - 64K or 256K",
        0xDC,
        1,
        1,
        1, // setting the dataMode overrules this!!
        4,
        0,
        0x0,
        5,
        6,
        0xfc,
        0x00,
        0xff);

      // The command will erase 8 x 64k pages in the user area and will increment the address of each successive
      // command by 64Kbytes until all the pages are erased.
      // The command could have the number of sectors to erase as a command parameter.
      // The commands could be set so the command is loaded once then the address is loaded with
      // only the command register writing from the second command.
      // This would speed up the range programming.
      for (uint sectorCount = 0;
       sectorCount < (_parms.NumUserPages / 256);
       sectorCount += 0x8)
      {
        Console.WriteLine(" *** Device Erase Operation() - Sector count {0} ", sectorCount);
        uint address = sectorCount * 0x10000;
        _apiV04.EraseDevice(eraseSectorParms, 0x08, 0x10000, address, 0x10000);
        // This call works with a buildin poll method and will wait a certain time.
        // Needs to be adapted to the test program.
        spiApiResponse respInfoErase = _apiV04.EndVerifyData(20000);
        if (respInfoErase.Fail)
        {
          Logger.Info(" Erase: Info from API: {0}", respInfoErase.ResponseString);
          throw new ViperException(ErrorCodes.EraseDriverError, 
            string.Format(" Device Erase TimeOut ERROR at address 0x{0:X} ", address));
        }
      }

      // Erase/Blank check the device OTP registers - needs to be individually protected other wise 
      // the erase of the security register will abort with a P_ERR bit
      Console.WriteLine("*** Erase Security register");
      var eraseSecurityRegParms = new SQspiCommandParameters(
        "Erase Security Register",
        0x44,
        1,
        1,
        1, // setting the dataMode overrules this!!
        3,
        0,
        0,
        5,
        6,
        0xfffffffe,
        0x00,
        0xffffffff);

      // LB[3:0] (Bit5-2)
      apiResponseDetails respInfo = _apiV04.ReadSpecialData(0x35, 1, 10, 0); // 35h = Read configuration register 1
      if (respInfo.Status != spiApiResponseStatus.apiSuccess)
        throw new ViperException(ErrorCodes.ReadFail, "Failed to Read Configuration Register 1 !!! ");
      Console.WriteLine(_apiV04.CreateStringFromBuffer("*** read Configuration Register values from device: ", respInfo.ResponseData));
      byte dataRegisterSelect = 0x04;
      for (uint otpCount = 0; otpCount < 4; otpCount++)  //not otp locked Register
      {
        if ((respInfo.ResponseData[0] & dataRegisterSelect) == 0)
        {
          Console.WriteLine(" *** Do Erase Security register cnt:{0}", otpCount);
          // Register n is addressed at n * 0x100, so registers 0 to 3 sit at 0x000, 0x100, 0x200
          // and 0x300. The length is 4 * 256 = 1024 bytes.
          var otpPageSpec = otpCount * 0x100;
            _apiV04.EraseDevice(eraseSecurityRegParms, 0x01, (uint)(_numberOfOtpPages * _parms.OtpPageSize), otpPageSpec);
          spiApiResponse respInfoA = _apiV04.EndVerifyData(20000);
            if (respInfoA.Fail)
            {
                throw new ViperException(ErrorCodes.EraseDriverError, 
                  string.Format(" {0} at address 0x{1:X} ", respInfoA.ResponseString, otpPageSpec));
            }
        }
        dataRegisterSelect <<= 1;
      }
    }

    #endregion

    #region Unused

    /// <summary>
    /// Determines if AlgoS25FL064LErase has any errors.
    /// </summary>
    ///
    /// <returns> Returns false indicating the operation has not validation errors. </returns>
    public bool Validate(Collection<DriverValidationError> errors)
    {
      return false;
    }


    /// <summary>
    /// Determines if AlgoS25FL064LErase has any warnings.
    /// </summary>
    ///
    /// <returns> Returns false indicating the operation has not validation warnings. </returns>
    public virtual bool Test(Collection<DriverValidationError> errors)
    {
      return false;
    }

    /// <summary>
    /// Returns AlgoS25FL064LErase data.
    /// </summary>
    ///
    /// <returns> Returns null. </returns>
    public byte[] GetData(byte[] data)
    {
      return null;
    }

    /// <summary>
    /// Puts data into AlgoS25FL064LErase.
    /// </summary>
    ///
    /// <returns> Returns null. </returns>
    public byte[] PutData(byte[] data)
    {
      return null;
    }

    /// <summary>
    /// Returns AlgoS25FL064LErase message.
    /// </summary>
    public string Get(string msg)
    {
      return null;
    }

    /// <summary>
    /// Puts create into AlgoS25FL064LErase operation.
    /// </summary>
    public string Put(string cmd)
    {
      return null;
    }


    #endregion

  }
}
