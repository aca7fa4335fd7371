// Stand-in for the instrument framework's boards: the carrier and plug-in board of a module, their
// identity (from the device) and the files in their flash (MockSession's).
using System;
using System.Collections.Generic;
using System.IO;
using Keysight.ModularInstruments.Core.Board;
using Keysight.ModularInstruments.Core.FileSystem;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;

namespace Keysight.ModularInstruments.Core.Board
{
    public enum BoardVersionFormats { Format2 }

    public class BoardInfo
    {
        public string FpgaVersion { get; set; }
        public string SerialNumber { get; set; }
        public string FlashID { get; set; }
    }

    public interface ICoreBoard
    {
        BoardInfo BoardInfo { get; }
        FlashFileSystem FileSystem { get; }
        FlashFileSystem Flash { get; }
    }

    /// <summary>A board, described as "model_revision_fpgaVersion" (Format2).</summary>
    public class AbstractBoard : ICoreBoard
    {
        public AbstractBoard(ICoreModule module, CoreBoardIndex index, string descriptor, BoardVersionFormats format)
        {
            string serial = module.Session.SerialNumbers[(int)index];
            // The stand-in's flash is identified by its board's serial number.
            BoardInfo = new BoardInfo { FpgaVersion = descriptor.Split('_')[2], SerialNumber = serial, FlashID = serial };
            FileSystem = new FlashFileSystem(module, (int)index);
        }

        public BoardInfo BoardInfo { get; }
        public FlashFileSystem FileSystem { get; }
        public FlashFileSystem Flash { get { return FileSystem; } }
    }
}

namespace Keysight.ModularInstruments.Core.Breckenridge.Board
{
    public static class CommonCarrier
    {
        public static AbstractBoard CreateCarrier(ICoreModule module, IBitField boardRevisionError, string descriptor, BoardVersionFormats format)
        {
            return new AbstractBoard(module, CoreBoardIndex.Carrier, descriptor, format);
        }

        /// <summary>The stand-in's flash holds whatever files the host stores, so it lists none.</summary>
        public static List<NonvolatileFileInfo> CreateCarrierFlashFileInfo(bool includeSecureFiles)
        {
            return new List<NonvolatileFileInfo>();
        }
    }
}

namespace Keysight.ModularInstruments.Core.FileSystem
{
    public class NonvolatileFileInfo { }

    public interface IFileSystem { }

    /// <summary>The numbered files in a board's flash.</summary>
    public class FlashFileSystem
    {
        private readonly ICoreModule mModule;
        private readonly int mBoard;

        public FlashFileSystem(ICoreModule module, int board)
        {
            mModule = module;
            mBoard = board;
        }

        public byte[] ReadFileAsBinary(int file)
        {
            return mModule.Session.GetFile(mBoard, file) ?? throw new FileNotFoundException(string.Format("Flash file {0} of board {1} is missing.", file, mBoard));
        }
    }

    /// <summary>The driver builds one only for a flash-based file system, which no job opens.</summary>
    public class BasicFileSystem : IFileSystem
    {
        public BasicFileSystem(Stream reader, Stream writer, int size, Keysight.ModularInstruments.Core.Utility.IErrorLog errorLog, bool create) { }
    }
}

namespace Keysight.ModularInstruments.Core.Flash
{
    /// <summary>The driver builds one only for a flash-based file system, which no job opens.</summary>
    public class FlashStream : MemoryStream
    {
        public FlashStream(FlashFileSystem flash, int firstBlock, int blocks, FileAccess access) { }
    }
}
