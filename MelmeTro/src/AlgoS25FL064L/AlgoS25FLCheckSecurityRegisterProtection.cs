using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL064L
{
  /// <summary>
  /// Fails the job if a security register that is selected for programming already has its lock bit
  /// set.
  /// </summary>
  [Serializable]
  public class AlgoS25FLCheckSecurityRegisterProtection : IRun
  {
    #region Private Fields

    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    private IAlgoFpgaV04 _apiV04;
    private AlgoS25FL064LAlgorithmSettings _parms;

    #endregion

    #region Constructors

    /// <summary>
    /// AlgoS25FLCheckSecurityRegisterProtection constructor
    /// </summary>
    public AlgoS25FLCheckSecurityRegisterProtection(IAlgoFpgaV04 apiV04, AlgoS25FL064LAlgorithmSettings parameter)
    {
      this._apiV04 = apiV04;
      this._parms = parameter;
      Enabled = false;
    }

    #endregion

    #region Properties

    public bool Optional
    {
      get { return false; }
    }

    /// <summary>
    /// Gets the name of AlgoS25FLCheckSecurityRegisterProtection.
    /// </summary>
    public string Name
    {
      get { return "Check Security Register Protection"; }
    }

    /// <summary>
    /// Determines if AlgoS25FLCheckSecurityRegisterProtection modifies the device.
    /// </summary>
    public bool ModifiesDevice
    {
      get { return false; }
    }

    /// <summary>
    /// Returns false so AlgoS25FLCheckSecurityRegisterProtection is not run serially
    /// </summary>
    public bool RunSerial
    {
      get { return false; }
    }

    /// <summary>
    /// Enables or disables AlgoS25FLCheckSecurityRegisterProtection.
    /// </summary>
    public bool Enabled
    {
      get; set;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Runs AlgoS25FLCheckSecurityRegisterProtection.
    /// </summary>
    public void Run()
    {
      // Bits 2 to 5 of OtpDataFlags select security registers 0 to 3. These are the same positions
      // as LB[3:0] in configuration register 1.
      byte dataRegisterSelect = _parms.Ref.OtpDataFlags;
      // Only ResponseData[0] is examined. The loop expects it to hold configuration register 1.
      apiResponseDetails respInfo = _apiV04.ReadSpecialData(0x35, 1, 10, 0); // 35h = Read configuration register 1
      if (respInfo.Status != spiApiResponseStatus.apiSuccess)
        throw new ViperException(ErrorCodes.ReadFail, "Failed to Read Configuration Register 1 !!! ");
      Logger.Info(_apiV04.CreateStringFromBuffer("Configuration Register 1 values from device: ", respInfo.ResponseData));
      // Starts at bit 2 and shifts left four times to test bits 2, 3, 4 and 5. For example, flags
      // 0x08 with a register value of 0x08 means register 1 is both selected and locked, so the
      // job fails.
      byte lbFlag = 0x04;
      for (int i = 0; i < 4; i++)  //Programming Enabled Register
      {
        if (((dataRegisterSelect & lbFlag) != 0) 
         && ((respInfo.ResponseData[0] & lbFlag) != 0)
      )
        {
          throw new ViperException(ErrorCodes.SecurityRegProtected, 
            string.Format("One or more programming enabled Security Register is already " +
                      "protected - Programming enabled Security Register: 0x{0:X2} - LB 3-1 (Bit13-11):0x{1:X2} ", dataRegisterSelect, respInfo.ResponseData[0]));
        }
       lbFlag = (byte)(lbFlag << 1);
      }
    }

    #endregion

    #region Unused

    /// <summary>
    /// Determines if AlgoS25FLCheckSecurityRegisterProtection has any errors.
    /// </summary>
    ///
    /// <returns> Returns false indicating the operation has not validation errors. </returns>
    public bool Validate(Collection<DriverValidationError> errors)
    {
      return false;
    }


    /// <summary>
    /// Determines if AlgoS25FLCheckSecurityRegisterProtection has any warnings.
    /// </summary>
    ///
    /// <returns> Returns false indicating the operation has not validation warnings. </returns>
    public virtual bool Test(Collection<DriverValidationError> errors)
    {
      return false;
    }

    /// <summary>
    /// Returns AlgoS25FLCheckSecurityRegisterProtection data.
    /// </summary>
    ///
    /// <returns> Returns null. </returns>
    public byte[] GetData(byte[] dat)
    {
      return null;
    }

    /// <summary>
    /// Puts data into AlgoS25FLCheckSecurityRegisterProtection.
    /// </summary>
    ///
    /// <returns> Returns null. </returns>
    public byte[] PutData(byte[] dat)
    {
      return null;
    }

    /// <summary>
    /// Returns AlgoS25FLCheckSecurityRegisterProtection message.
    /// </summary>
    public string Get(string msg)
    {
      return null;
    }

    /// <summary>
    /// Puts create into AlgoS25FLCheckSecurityRegisterProtection operation.
    /// </summary>
    public string Put(string cmd)
    {
      return null;
    }

    #endregion

  }
}
