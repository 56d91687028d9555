//******************************************************************************
// Cypress AlgoS25FL064L Algorithm
//******************************************************************************
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL064L
{
  /// <summary>
  /// Thin helper over the FPGA API. Init must be called before any other method, because the API
  /// fields start as null.
  /// </summary>
  public class AlgoS25FL064LData
  {
    #region Private Fields

    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    protected IAlgoFpgaV04 _apiV04 = null;
    protected AlgoS25FL064LAlgorithmSettings _parms = null;

    #region Constructors

    /// <summary>
    /// AlgoS25FL064LData constructor
    /// </summary>
    public AlgoS25FL064LData( )
    {
    }

    #endregion

    #endregion

    #region Public Methods
    public void Init(IAlgoFpgaV04 apiV04, AlgoS25FL064LAlgorithmSettings parameter)
    {
      this._apiV04 = apiV04;
      this._parms = parameter;
    }


    public void ResetStatusRegister()
    {
      uint responseValue;
      // Sends command 30h, and the response value is discarded.
      _apiV04.SendCommand(out responseValue, 0x30, 0, 0, 8);
    }

    public bool ProgrammingErrorBitIsSet()
    {
      apiResponseDetails respInfo = _apiV04.ReadSpecialData(0x05, 1, 8, 8);   //05h = Read Status register
      // Returns true when bit 6 or bit 5 of the first status byte is set.
      return (((respInfo.ResponseData[0] & 0x40) == 0x40) || ((respInfo.ResponseData[0] & 0x20) == 0x20));
    }

    /// <summary>
    /// create commnad bytes with optional 4 address byte and optional dummy byte 
    /// the order of the 4 byte address is high first and low last starting with the MSB =  command
    /// also the order of the buffers the low address first an d high byte last to start with the LSB.
    /// Number of byte needs not to be a multiple of 4
    /// example: GetCommandByteArray( 240, 0, true, true)
    /// </summary>
    public static byte[] GetCommandByteArray(byte command, uint address, bool addressIs4Bytes, bool includeDummyByte = false)
    {
      byte a0 = (byte)(address & 0x000000FF);
      byte a1 = (byte)((address >> 8) & 0x000000FF);
      byte a2 = (byte)((address >> 16) & 0x000000FF);
      byte a3 = (byte)((address >> 24) & 0x000000FF);
      byte[] result = includeDummyByte ? new byte[] { command, a2, a1, a0, 0xFF } : new byte[] { command, a2, a1, a0 };
      if (addressIs4Bytes)
      {
        result = includeDummyByte ? new byte[] { command, a3, a2, a1, a0, 0xFF } : new byte[] { command, a3, a2, a1, a0 };
      }
      return result;
    }
  }
  #endregion
}
