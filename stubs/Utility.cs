// Stand-in for the instrument framework's utilities: error log, logging, timers, limits,
// exceptions, the background thread wrapper, options, licence and secure settings, recording.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.License;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;

namespace Keysight.ModularInstruments.Core.Utility
{
    public interface IErrorLog
    {
        void AddError(Exception error);
        void AddWarning(string warning);
        void ThrowException(Exception error);
    }

    /// <summary>Keeps the errors and warnings for the host; ThrowException throws what it is given.</summary>
    public class ErrorLog : IErrorLog
    {
        public List<Exception> Errors { get; } = new List<Exception>();
        public List<string> Warnings { get; } = new List<string>();

        public void AddError(Exception error) { lock (Errors) { Errors.Add(error); } }
        public void AddWarning(string warning) { lock (Warnings) { Warnings.Add(warning); } }
        public void ThrowException(Exception error) { throw error; }
    }

    public class InvalidParameterException : Exception { public InvalidParameterException(string message) : base(message) { } }
    public class ValidateFailedException : Exception { public ValidateFailedException(string message) : base(message) { } }
    public class ResourceLockingException : Exception { public ResourceLockingException(string message) : base(message) { } }
    public class InternalApplicationException : Exception { public InternalApplicationException(string message) : base(message) { } }

    public class PropertyLimits<T> where T : IComparable<T>
    {
        private readonly T mMin, mMax;

        public PropertyLimits(T min, T max)
        {
            mMin = min;
            mMax = max;
        }

        /// <summary>Throws, through the error log, for a value outside the range.</summary>
        public void CheckValidity(T value, string name, IErrorLog errorLog)
        {
            if (value.CompareTo(mMin) < 0 || value.CompareTo(mMax) > 0)
                errorLog.ThrowException(new InvalidParameterException(string.Format("{0} {1} is outside {2} to {3}.", name, value, mMin, mMax)));
        }
    }

    public static class HiPerfTimer
    {
        public static long TimeStamp { get { return Stopwatch.GetTimestamp(); } }

        public static void BusyWait(double seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(seconds > 0.002 ? 1 : 0);
        }

        public static bool ElaspedTimeHasOccurred(long timeStamp, double seconds)
        {
            return (Stopwatch.GetTimestamp() - timeStamp) >= seconds * Stopwatch.Frequency;
        }
    }

    public static class Support
    {
        public static bool ParseBoolean(string value) { return bool.TryParse(value, out bool result) && result; }
    }

    /// <summary>A background thread that is signalled, and told to exit.</summary>
    public class ThreadWrapper
    {
        public enum ThreadWrapperEventEnum { Signaled, Timeout, ExitThread }

        private readonly Thread mThread;
        private readonly AutoResetEvent mSignal = new AutoResetEvent(false);
        private readonly ManualResetEvent mExit = new ManualResetEvent(false);
        private readonly ManualResetEvent mFinished = new ManualResetEvent(false);

        public ThreadWrapper(ThreadStart body) { mThread = new Thread(body) { IsBackground = true }; }

        public void Start() { mThread.Start(); }

        public void Signal() { mSignal.Set(); }

        public ThreadWrapperEventEnum WaitForSignal(int millis = Timeout.Infinite)
        {
            switch (WaitHandle.WaitAny(new WaitHandle[] { mExit, mSignal }, millis))
            {
                case 0: return ThreadWrapperEventEnum.ExitThread;
                case 1: return ThreadWrapperEventEnum.Signaled;
                default: return ThreadWrapperEventEnum.Timeout;
            }
        }

        /// <summary>Waits up to millis for a request to exit; true once one was made.</summary>
        public bool IsExiting(int millis) { return mExit.WaitOne(millis); }

        public void Finished() { mFinished.Set(); }

        /// <summary>Asks the thread to exit and waits a while for it to finish.</summary>
        public void Exit()
        {
            mExit.Set();
            mFinished.WaitOne(5000);
        }
    }
}

namespace Keysight.ModularInstruments.Core.Utility.Log
{
    public enum LogLevel { Debug, Info, Warning, Error, Fatal }

    public class LoggingEvent
    {
        public LoggingEvent(LogLevel level, string format, params object[] args)
        {
            Level = level;
            Message = args.Length == 0 ? format : string.Format(format, args);
        }

        public LogLevel Level { get; }
        public string Message { get; }
    }

    /// <summary>Writes the events at or above its level to the trace listeners.</summary>
    public class Logger
    {
        public LogLevel Level { get; set; } = LogLevel.Warning;

        public bool IsLoggingEnabledFor(LogLevel level) { return level >= Level; }

        public void LogAppend(LoggingEvent e)
        {
            if (IsLoggingEnabledFor(e.Level))
                Trace.WriteLine(e.Message, e.Level.ToString());
        }
    }
}

namespace Keysight.ModularInstruments.Utility
{
    /// <summary>A description for an enum member.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class Description : Attribute
    {
        public Description(string text) { Text = text; }

        public string Text { get; }

        /// <summary>The member's description, else its name.</summary>
        public static string GetAttribute(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var description = field == null ? null : (Description)GetCustomAttribute(field, typeof(Description));
            return description?.Text ?? value.ToString();
        }
    }
}

namespace Keysight.ModularInstruments.Core.Settings
{
    /// <summary>The module's options, as the host gave them.</summary>
    public class ServiceOptions
    {
        private readonly Dictionary<string, string> mOptions;

        public ServiceOptions(Dictionary<string, string> options) { mOptions = options; }

        public string GetValue(string key) { return mOptions.TryGetValue(key, out string value) ? value : null; }
    }
}

namespace Keysight.ModularInstruments.Core.License
{
    public interface ILicenseProxy
    {
        bool IsLicensed(string feature);
    }

    /// <summary>Stand-in for the licence server: it grants nothing, whatever it is asked.</summary>
    public class MockLicenseProxy : ILicenseProxy
    {
        public bool IsLicensed(string feature) { return false; }
    }
}

namespace Keysight.ModularInstruments.Core.Secure
{
    public interface ISecureSettings { }

    /// <summary>Keeps the two copies of the secure settings it is built from.</summary>
    public class SecureSettings : ISecureSettings
    {
        public delegate void NonvolatileWrite(int file, byte[] data);

        public SecureSettings(byte[] copy1, byte[] copy2, string flashId, NonvolatileWrite writer, string modelNumber, ILicenseProxy licenseProxy, bool enabled)
        {
            Copy1 = copy1;
            Copy2 = copy2;
            LicenseProxy = licenseProxy;
        }

        public byte[] Copy1 { get; }
        public byte[] Copy2 { get; }
        public ILicenseProxy LicenseProxy { get; }
    }
}

namespace Keysight.ModularInstruments.Core.Recording
{
    public interface IRecordingDriver { }

    /// <summary>Keeps the sessions and register drivers a slave recording driver is handed.</summary>
    public class SlaveRecordingDriver : IRecordingDriver
    {
        public ISession[] Sessions { get; set; }
        public IRegDriver[] RegDrivers { get; set; }
    }

    public static class ControlStreamSupport
    {
        public static IRecordingDriver CreateSlaveDriver(ICoreModule module, ISession[] sessions, IRegDriver[] regDrivers, IRecordingDriver master)
        {
            return new SlaveRecordingDriver { Sessions = sessions, RegDrivers = regDrivers };
        }
    }
}
