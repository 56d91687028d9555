using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL064L
{
  /// <summary>
  /// Runs serially as the first queued step. A missing, short or mismatched ID stops the job before
  /// anything touches the device.
  /// </summary>
  [Serializable]
  public class AlgoS25FL064LIdCheckOperation : IRun
  {
    #region Private Fields

    private bool _enabled = true;
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    private IAlgoFpgaV04 _apiV04 = null;
    private AlgoS25FL064LAlgorithmSettings _parms;

    #endregion

    #region Constructors

    /// <summary>
    /// AlgoS25FL064LIdCheckOperation constructor
    /// </summary>
    public AlgoS25FL064LIdCheckOperation(IAlgoFpgaV04 apiV04, AlgoS25FL064LAlgorithmSettings parameters)
    {
      this._apiV04 = apiV04;
      this._parms = parameters;
    }

    #endregion

    #region Properties

    public bool Optional
    {
      get { return false; }
    }

    /// <summary>
    /// Enables or disables AlgoS25FL064LIdCheckOperation.
    /// </summary>
    public bool Enabled
    {
      get { return this._enabled; }
      set { this._enabled = value; }
    }

    /// <summary>
    /// Gets the name of AlgoS25FL064LIdCheckOperation.
    /// </summary>
    public string Name
    {
      get { return "ID Check and Volatile Ext-Read and Read-Register reset"; }
    }

    /// <summary>
    /// Determines if AlgoS25FL064LIdCheckOperation modifies the device.
    /// </summary>
    public bool ModifiesDevice
    {
      get { return false; }
    }

    /// <summary>
    /// Overrides the default RunSerial and returns true so AlgoS25FL064LIdCheckOperation is run seriallly
    /// </summary>
    public bool RunSerial
    {
      get { return true; }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Runs AlgoS25FL064LIdCheckOperation.
    /// Resets the command interface
    /// READID and compare ID to data in ChipId buffer
    /// </summary>
    public void Run()
    {

      // The command interface is reset before anything else is sent to the device.
      _apiV04.ResetCommandInterface();

      // get length of expected ID
      uint NumDeviceIdBytes = (uint)_parms.ChipId.Length;
      // An empty ChipId would read zero bytes and pass the comparison trivially, so it is rejected
      // here.
      if (NumDeviceIdBytes == 0)
      {
        throw new ViperException(ErrorCodes.DevIdError, "Device ID Error -  ChipId buffer is empty ");
      }

      // clear status reg
      var dummy = new byte[0];
      // The response from command 04h is not checked.
      _apiV04.ReadSpecialMemory(dummy, 0x04, 10, 8, 1);

      // READID
	  
      apiResponseDetails respInfo = _apiV04.ReadSpecialData(0x9F, NumDeviceIdBytes, 10, 0);

      if (respInfo.Status != spiApiResponseStatus.apiSuccess)
        throw new ViperException(ErrorCodes.DevIdError, "Device ID Error !!! ");
      // The length is checked first so that a short response gets its own message instead of the
      // generic mismatch.
      if (respInfo.ResponseData.Length != (int)NumDeviceIdBytes)
        throw new ViperException(ErrorCodes.DevIdError, string.Format("Device ID Error - unexpected ID length from device - {0} !!! ", respInfo.ResponseData.Length));
      if (!respInfo.ResponseData.SequenceEqual(_parms.ChipId))
        throw new ViperException(ErrorCodes.DevIdError, String.Format("Device ID Error -  {0} -  {1} !!! ", _apiV04.CreateStringFromBuffer("Expected: ", _parms.ChipId), _apiV04.CreateStringFromBuffer("From Chip: ", respInfo.ResponseData)));
    }

    #endregion

    #region Unused

    /// <summary>
    /// Determines if AlgoS25FL064LIdCheckOperation has any errors.
    /// </summary>
    ///
    /// <returns> Returns false indicating the operation has not validation errors. </returns>
    public bool Validate(Collection<DriverValidationError> errors)
    {
      return false;
    }


    /// <summary>
    /// Determines if AlgoS25FL064LIdCheckOperation has any warnings.
    /// </summary>
    ///
    /// <returns> Returns false indicating the operation has not validation warnings. </returns>
    public virtual bool Test(Collection<DriverValidationError> errors)
    {
      return false;
    }

    /// <summary>
    /// Returns AlgoS25FL064LIdCheckOperation data.
    /// </summary>
    ///
    /// <returns> Returns null. </returns>
    public byte[] GetData(byte[] dat)
    {
      return null;
    }

    /// <summary>
    /// Puts data into AlgoS25FL064LIdCheckOperation.
    /// </summary>
    ///
    /// <returns> Returns null. </returns>
    public byte[] PutData(byte[] dat)
    {
      return null;
    }

    /// <summary>
    /// Returns AlgoS25FL064LIdCheckOperation message.
    /// </summary>
    public string Get(string msg)
    {
      return null;
    }

    /// <summary>
    /// Puts create into AlgoS25FL064LIdCheckOperation operation.
    /// </summary>
    public string Put(string cmd)
    {
      return null;
    }

    #endregion
  }

}
