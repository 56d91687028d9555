using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using AlgoApi;

using AlgoFoundation;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

using ViperExceptions;

namespace MelmeTro.AlgoS25FS512S
{
    /// <summary>
    /// Algorithm provides the Unique ID
    /// This should run at the end stage
    /// </summary>
    [Serializable]
    public class AlgoS25FS512SReadUniqueId : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly IAlgoApi _api;
        private readonly AlgoS25FS512SAlgorithmSettings _parms;

        /// <summary>
        /// Indicates to .NET LUMENX if the operation is optional.  In general, this property should be set to true.  
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// The name of the algorithm. This name is displayed to the user in the Task Selection view,
        /// and shows up as the "Operation" in the ProgrammerLog.
        /// </summary>
        public string Name
        {
            get { return "Read Unique ID"; }
        }

        /// <summary>
        /// Indicates to the framework if this algorithm modifies the part, and thus should be considered for update
        /// on the part prior to release.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Indicates to LumenX that this algorithm can (and must) run serially.  In general the value of this
        /// property should be false.
        /// </summary>
        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// The enabled property is returned directly to LumenX and indicates if the algorithm should be enabled by default.
        /// In general this property should be set to True.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parms"></param>
        public AlgoS25FS512SReadUniqueId(IAlgoApi api, AlgoS25FS512SAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        /// <summary>
        /// This method is called by .NET LUMENX and contains the operations that this algorithm is to perform.
        /// </summary>
        public void Run()
        {
            // Builds the 0x4B read command at address 0 for a unique-ID read. The address width
            // follows the 4-byte addressing setting.
            byte[] cmd = AlgoS25FS512SData.GetCommandByteArray(0x4b, 0, _parms.Support4ByteAddressing, true);

            // Requests 0x10 bytes. A response of any other length is rejected below, before
            // anything is copied.
            apiResponseDetails rsp = _api.ReadSpecialMemory(cmd, 0x10, 4, 8, 1);
            if (rsp.Status != spiApiResponseStatus.apiSuccess)
                throw new ViperException(ErrorCodes.TestFailed, "Read Unique ID Error !!! ");
            if (rsp.ResponseData.Length != 0x10)
                throw new ViperException(ErrorCodes.TestFailed, string.Format("Read Unique ID Error - unexpected ID length from device - {0} !!! ", rsp.ResponseData.Length));

            // copy data over
            _parms.UniqueId = new byte[0x10];
            // A fresh array is stored, so the settings never share the response buffer.
            Array.Copy(rsp.ResponseData, 0, _parms.UniqueId, 0, 0x10);
        }

        /// <summary>
        /// This method is called after algorithm parsing is complete and allows the algorithm to validate
        /// its parameters.  This method is guaranteed to run prior to all other operations in the Run method.
        /// <example>
        /// errors.Add( new DriverValidationError( (int) ErrorCodes.AlgoValidationError, "Invalid Configuration:" + this._Parms.ConfigurationRegister1 ) );
        /// return true;
        /// </example>
        /// </summary>
        /// <param name="errors">List of validation errors encountered. Populate this list with errors found by this method.</param>
        /// <returns>Return true if any validation error has been encountered, false otherwise.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            //bypass
            return false;
        }

        /// <summary>
        /// This method is called after algorithm parsing is complete and allows the algorithm to perform lightweight
        /// tests for errors.  This method is guaranteed to run prior to all other operations in the Run method.
        /// <example>
        /// errors.Add(new DriverValidationError((int)ViperException.Errors.AlgoValidationError,"Invalid Test:" + this._Parms.InitialValue));
        /// return true;
        /// </example>
        /// </summary>
        /// <param name="errors">List of validation errors encountered. Populate this list with errors found by this method.</param>
        /// <returns>Return true if any validation error has been encountered, false otherwise.</returns>        
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            //bypass
            return false;
        }

        #region API Methods
        public byte[] GetData(byte[] dat)
        {
            //bypass
            return null;
        }
        public byte[] PutData(byte[] dat)
        {
            //bypass
            return null;
        }
        public string Get(string msg)
        {
            //bypass
            return null;
        }
        public string Put(string cmd)
        {
            //bypass
            return null;
        }
        #endregion
    }
}
