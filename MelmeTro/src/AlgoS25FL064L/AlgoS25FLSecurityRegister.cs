/*
 * Builds a one-time-programmable security region whose slices are OTP pages and attaches its
 * program, read, verify and blank-check operations. Each operation adds the region's page offset
 * to the framework's slice offset to form the device address. Program, verify and blank check
 * start a transfer in BeginWrite and finish it in EndWrite through EndVerifyData. When either half
 * fails, they throw a ViperException with an operation-specific error code. Read copies pages
 * straight into the slice buffer and then resets the command interface. Blank check exposes a page
 * of 0xFF bytes as its repeat data.
 */
using System;

using AlgoApi;

using System.Collections.Generic;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace MelmeTro.AlgoS25FL064L
{
   /// <summary>
   /// S25FL064L Algorithm Security Register.
   /// </summary>
   public class AlgoS25FLSecurityRegister : MemoryRegionV4
   {
      #region Public Functions

      /// <summary>
      /// Passes OtpPageSize as both size arguments and 0xFF as the default fill, with sampling off.
      /// All four operations share the same API, settings and page offset, and read, verify and
      /// blank check share the read command.
      /// </summary>
      public AlgoS25FLSecurityRegister(string name, long otpPages, IDictionary<string, string> regionFeature, IAlgoFpgaV04 apiV04, AlgoS25FL064LAlgorithmSettings parameters, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand, uint memPageOffset)
         : base(name, otpPages, parameters.OtpPageSize, 0, defaultFill: 0xFF, parameters.OtpPageSize, canSample: false, 0, regionFeature)
      {
         // Program, read and verify go into Operations, while blank check goes into its own
         // BlankCheckOperation list.
         this.Operations.Add(new SecRegWriteOperation(apiV04, parameters, writeCommand, name, memPageOffset));
         this.Operations.Add(new SecRegReadOperation(apiV04, parameters, readCommand, name, memPageOffset));
         this.Operations.Add(new SecRegVerifyOperation(apiV04, parameters, readCommand, name, memPageOffset));
         this.BlankCheckOperation.Add(new SecRegBlankCheckOperation(apiV04, parameters, readCommand, name, memPageOffset));
      }

      #endregion Public Functions
   }

   #region Class SecRegWriteOperation

   /// <summary>
   /// Program operation: each slice batch is one BeginWriteData call followed by one EndVerifyData
   /// call.
   /// </summary>
   [Serializable]
   public class SecRegWriteOperation : IConsumeData
   {
      #region Public Parameters

      public string Name => $"Program {this._regionName}";

      public bool Optional => true;

      private bool enabled = true;
      public bool Enabled { get => enabled; set => enabled = value; }
      public bool ModifiesDevice => true;

      /// <summary>
      /// Read from the settings on each access, so a changed OtpPageSize changes the slice size
      /// reported to the framework.
      /// </summary>
      public long SliceSize => _parms.OtpPageSize;

      #endregion Public Parameters

      #region Class Variables

      AlgoS25FL064LAlgorithmSettings _parms;
      IAlgoFpgaV04 _apiV04;

      readonly SQspiCommandParameters _writeCommand;
      /// <summary>
      /// Device address of the region's first page, added to every slice offset.
      /// </summary>
      readonly uint _memOffset;
      readonly string _regionName;

      protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

      #endregion Class Variables

      #region Public Functions

      public SecRegWriteOperation(IAlgoFpgaV04 apiV04, AlgoS25FL064LAlgorithmSettings parameters, SQspiCommandParameters writeCommand, string regionName, uint memOffset)
      {
         _parms = parameters;
         _apiV04 = apiV04;
         _writeCommand = writeCommand;
         _regionName = regionName;
         _memOffset = memOffset;

         enabled = true;
      }

      #endregion Public Functions

      #region IConsumeData Implementations

      /// <summary>
      /// Only logs the slice size and the start index; no device command is sent here.
      /// </summary>
      public void BeginRange(IMemoryRegion region, long startSliceIndex)
      {
         // Write Operation
         Logger.Info("    SecRegWriteOperation.BeginRange() - region.SliceSizeBytes: 0x{0}  startSliceIndex: 0x{1}  ",
                     region.SliceSizeBytes.ToString("X8"),
                     startSliceIndex.ToString("X8"));
      }

      public void BeginWrite(IMultiSlice slice)
      {
         Logger.Info("    SecRegWriteOperation.BeginWrite()  slice.SliceOffset: 0x{0}; TimeOut: {1} ",
                     slice.SliceOffset.ToString("X8"), _parms.BusyTimeoutMs);

         Logger.Info(
             "  ***   SecRegWriteOperation.BeginWrite()  - PageSize:0x{0:X}, PageCount:0x{1:X}, slice.SliceOffset: 0x{2:X}; TimeOut: {3} ",
             _parms.PageSize, slice.NumberOfSlices, slice.SliceOffset, _parms.BusyTimeoutMs);

         // Starts a write of NumberOfSlices pages of OtpPageSize bytes at SliceOffset plus the
         // region offset: SliceOffset 0x200 with offset 0x1000 gives address 0x1200.
         spiApiResponse beginResponse =this._apiV04.BeginWriteData(this._writeCommand, slice.NumberOfSlices, _parms.OtpPageSize, slice.SliceOffset + this._memOffset);
         if (true == beginResponse.Fail)
         {
            throw new ViperException( ErrorCodes.ProgrammingError,
              $"{_regionName} Program - Address: {slice.SliceOffset + this._memOffset} - {beginResponse.ResponseString}");
         }
      }

      /// <summary>
      /// Finishes the transfer begun in BeginWrite through EndVerifyData with 9000, and throws
      /// ProgrammingError with the status value when it fails.
      /// </summary>
      public void EndWrite(IMultiSlice slice)
      {
         spiApiResponse OperationResponse = this._apiV04.EndVerifyData(9000);
         if (true == OperationResponse.Fail)
         {
            throw new ViperException( ErrorCodes.ProgrammingError,
              $"{_regionName} Program {OperationResponse.ResponseString} - Status:0x{OperationResponse.ResponseValue:X8}");
         }
      }
      /// <summary>
      /// Nothing to finish at range end, since each batch is closed in EndWrite.
      /// </summary>
      public void EndRange()
      {
      }

      #endregion IConsumeData Implementations

      #region Not Required

      public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
      {
         return false;
      }

      public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
      {
         return false;
      }

      public string Get(string msg)
      {
         return null;
      }

      public string Put(string cmd)
      {
         return null;
      }

      #endregion Not Required
   }
   #endregion Class SecRegWriteOperation

   #region Class SecRegVerifyOperation

   /// <summary>
   /// Verify operation: the same begin and end pair as programming, but through BeginVerifyData; it
   /// reports VerifyFailed and does not change the device.
   /// </summary>
   [Serializable]
   public class SecRegVerifyOperation : IConsumeDataV3
   {
      #region Properties

      public bool Optional => true;

      private bool _enabled = true;
      public bool Enabled { get => _enabled; set => _enabled = value; }

      public string Name => $"Verify {this._regionName}";

      public bool ModifiesDevice => false;

      public long SliceSize => _parms.OtpPageSize;
      #endregion Public Parameters

      #region Class Variables

      AlgoS25FL064LAlgorithmSettings _parms;
      IAlgoFpgaV04 _apiV04;

      readonly SQspiCommandParameters _readCommand;
      readonly uint _memOffset;
      readonly string _regionName;

      protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

      #endregion Class Variables

      #region Public Functions

      public SecRegVerifyOperation(IAlgoFpgaV04 apiV04, AlgoS25FL064LAlgorithmSettings parameters, SQspiCommandParameters readCommand, string regionName, uint memOffset)
      {
         _parms = parameters;
         _apiV04 = apiV04;
         _readCommand = readCommand;
         _regionName = regionName;
         _memOffset = memOffset;

         _enabled = true;
      }
      #endregion Public Functions

      #region IConsumeData Implementations
      public void BeginRange(IMemoryRegion region, long startSliceIndex)
      {
      }

      /// <summary>
      /// The range CRCs passed in are ignored; the outcome comes only from the BeginWrite and
      /// EndWrite responses.
      /// </summary>
      public void EndRange(int[] rangeCrcs)
      {
      }

      /// <summary>
      /// Passes OtpPageSize and SliceSize, which both return OtpPageSize, together with the
      /// offset-adjusted address.
      /// </summary>
      public void BeginWrite(IMultiSlice slice)
      {
         // Verify Operation
         spiApiResponse beginResponse = this._apiV04.BeginVerifyData(this._readCommand, slice.NumberOfSlices, _parms.OtpPageSize, this.SliceSize, slice.SliceOffset + this._memOffset);
         if (true == beginResponse.Fail)
         {
            throw new ViperException(ErrorCodes.VerifyFailed,
              $"{_regionName} Verify - Page: {slice.SliceOffset} - {beginResponse.ResponseString}");
         }
      }

      /// <summary>
      /// Failure of the finishing call throws VerifyFailed with the API's response text.
      /// </summary>
      public void EndWrite(IMultiSlice slice)
      {
         spiApiResponse OperationResponse = this._apiV04.EndVerifyData(9000);
         if (true == OperationResponse.Fail)
         {
            throw new ViperException(ErrorCodes.VerifyFailed,
              $"{_regionName} Verify {OperationResponse.ResponseString}");
         }
      }

      public void EndRange()
      {
      }
      #endregion IConsumeData Implementations

      #region Not Required

      public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
      {
         return false;
      }

      public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
      {
         return false;
      }

      public string Get(string msg)
      {
         return null;
      }

      public string Put(string cmd)
      {
         return null;
      }

      #endregion Not Required
   }
   #endregion Class SecRegVerifyOperation

   #region Class SecRegBlankCheckOperation

   /// <summary>
   /// Blank check operation: checks pages through the read command and supplies a page of 0xFF
   /// bytes as the repeat data.
   /// </summary>
   [Serializable]
   public class SecRegBlankCheckOperation  : IRepeatDataV3
   {
      #region Properties

      public bool Optional => true;

      private bool _enabled = true;
      public bool Enabled { get => _enabled; set => _enabled = value; }

      public string Name => $"BlankCheck {this._regionName}";

      public bool ModifiesDevice => false;

      public long SliceSize => _parms.OtpPageSize;

      /// <summary>
      /// The setters discard assignments, so RepeatLength always reports OtpPageSize and RepeatData
      /// always returns the 0xFF buffer.
      /// </summary>
      public long RepeatLength { get => _parms.OtpPageSize; set { } }
      public byte[] RepeatData { get => buffer; set { } }
      #endregion Public Parameters

      #region Class Variables

      AlgoS25FL064LAlgorithmSettings _parms;
      IAlgoFpgaV04 _apiV04;

      readonly SQspiCommandParameters _readCommand;
      readonly uint _memOffset;
      readonly string _regionName;
      byte[] buffer;
      #endregion Class Variables

      #region Public Functions

      public SecRegBlankCheckOperation(IAlgoFpgaV04 apiV04, AlgoS25FL064LAlgorithmSettings parameters, SQspiCommandParameters readCommand, string regionName, uint memOffset)
      {
         _parms = parameters;
         _apiV04 = apiV04;
         _readCommand = readCommand;
         _regionName = regionName;
         _memOffset = memOffset;

         _enabled = true;

         // The buffer is sized and filled once here; RepeatLength reads OtpPageSize on each
         // access, while this buffer keeps its construction length.
         buffer = new byte[_parms.OtpPageSize];
         for( int i = 0; i < _parms.OtpPageSize; i++ )
         {
            buffer[i] = 0xff;
         }
      }

      #endregion Public Functions

      #region Implementation of IRepeatData

      public void BeginRange(IMemoryRegion region, long startSliceIndex)
      {
         // This class has no logger field, so its trace goes to the console.
         Console.WriteLine( "    SecRegBlankCheckOperation.BeginRange() - region.SliceSizeBytes: 0x{0}  startSliceIndex: 0x{1}  ",
                                region.SliceSizeBytes.ToString("X8"),
                                startSliceIndex.ToString("X8") );
      }
      /// <summary>
      /// Same transfer as verify, but failures are reported as BlankCheckFailed.
      /// </summary>
      public void BeginWrite(IMultiSlice slice)
      {
         Console.WriteLine( "    SecRegBlankCheckOperation.BeginWrite()  slice.SliceOffset: 0x{0}, memOffset 0x{1} ",
                                slice.SliceOffset.ToString("X8"),
                                this._memOffset );

         // Blank Check Operation
         spiApiResponse beginResponse = this._apiV04.BeginVerifyData( this._readCommand, slice.NumberOfSlices, _parms.OtpPageSize, this.SliceSize, slice.SliceOffset + this._memOffset);
         if (true == beginResponse.Fail)
         {
            throw new ViperException(ErrorCodes.BlankCheckFailed,
              $"{_regionName} BlankCheck - Page: {slice.SliceOffset} - {beginResponse.ResponseString}");
         }
      }
      public void EndWrite(IMultiSlice slice)
      {
         spiApiResponse OperationResponse = this._apiV04.EndVerifyData(9000);
         if (true == OperationResponse.Fail)
         {
            throw new ViperException(ErrorCodes.BlankCheckFailed,
              $"{_regionName} BlankCheck {OperationResponse.ResponseString}");
         }
      }

      public void EndRange()
      {
      }

      /// <summary>
      /// Both EndRange overloads are empty, and the CRCs are ignored.
      /// </summary>
      public void EndRange(int[] rangeCrcs)
      {

      }
      #endregion Implementation of IRepeatData

      #region Not Required

      public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
      {
         return false;
      }
      public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
      {
         return false;
      }

      public string Get(string msg)
      {
         return null;
      }

      public string Put(string cmd)
      {
         return null;
      }

      #endregion Not Required
   }
   #endregion Class SecRegBlankCheckOperation

   #region Class SecReadOperation

   /// <summary>
   /// Read operation: copies pages from the device into the framework's slice buffer.
   /// </summary>
   [Serializable]
   internal class SecRegReadOperation : IProduceData
   {
      #region Public Parameters

      public bool Enabled { get; set; }

      /// <summary>
      /// Starts at OtpPageSize and can be changed through the setter, unlike the read-only slice
      /// size of the other operations.
      /// </summary>
      public long SliceSize { get => _pageSize; set => _pageSize = value; }
      public string Name => $"Read {this._regionName}";

      public bool ModifiesDevice => false;

      #endregion Public Parameters

      #region Class Variables

      IAlgoFpgaV04 _apiV04;
      AlgoS25FL064LAlgorithmSettings _parms;
      IMemoryRegion _currentRegion;

      readonly SQspiCommandParameters _readCommand;
      readonly uint _memOffset;
      readonly string _regionName;

      long _pageSize;
      /// <summary>
      /// Byte offset of the range start, used only in the read log.
      /// </summary>
      uint _startOffset;

      protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

      #endregion Class Variables

      #region Public Functions

      public SecRegReadOperation(IAlgoFpgaV04 apiV04, AlgoS25FL064LAlgorithmSettings parameters, SQspiCommandParameters readCommand, string regionName, uint memOffset)
      {
         _apiV04 = apiV04;
         _parms = parameters;
         _pageSize = _parms.OtpPageSize;

         _readCommand = readCommand;
         _regionName = regionName;
         _memOffset = memOffset;

         this.Enabled = true;
      }

      /// <summary>
      /// Must run before Read, because Read takes the slice size from the stored region. For
      /// example, startSliceIndex 3 with a 256-byte page gives _startOffset 0x300.
      /// </summary>
      public void BeginRange(IMemoryRegion region, long startSliceIndex)
      {
         _currentRegion = region;
         _startOffset = (uint)(startSliceIndex * _parms.OtpPageSize);
      }
      public void EndRange()
      {
      }
      #endregion Public Functions

      #region IProduceData Implementations

      public void Read(IMultiSlice dataSlice)
      {
         Logger.Info("   DUT{0}  **** {1} Read Operation **** - Read @ 0x{2:X} - Page Size: 0x{3:X} ",
                     _parms.DutId, _regionName, _startOffset, _parms.OtpPageSize);
         Logger.Info("   DUT{0}  **** {1} Read Operation **** - Length:0x{2:X}, NumOfSlice:0x{3:X}, SliceOffset:{4:X} ",
                     _parms.DutId, _regionName, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

         // Reads NumberOfSlices slices of the region's slice size into dataSlice.Data at
         // SliceOffset plus the region offset, passing BusyTimeoutMs as the timeout.
         this._apiV04.ReadData(this._readCommand, (uint)dataSlice.SliceOffset + this._memOffset, (uint)dataSlice.NumberOfSlices, (uint)_currentRegion.SliceSizeBytes, dataSlice.Data, (uint)_parms.BusyTimeoutMs);
         // Resets the command interface after every read, before any later call uses the API.
         this._apiV04.ResetCommandInterface();
      }


      #endregion IProduceData Implementations

      #region Not Required

      public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
      {
         return false;
      }

      public bool Optional => true;

      public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
      {
         return false;
      }

      public string Get(string msg)
      {
         return null;
      }

      public string Put(string cmd)
      {
         return null;
      }

      #endregion Not Required
   }
   #endregion Class SecReadOperation
}
