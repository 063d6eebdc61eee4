using System;

namespace OBNELIN.ScanfieldManager.Calibration
{
    /// <summary>
    /// A database file could not be opened; the message is the cause's.
    /// </summary>
    public class DatabaseOpenException : Exception
    {
        public DatabaseOpenException(Exception innerException)
            : base(innerException.Message, innerException)
        {
        }
    }

    /// <summary>
    /// A database could not be created; the message is the cause's.
    /// </summary>
    public class DatabaseCreateException : Exception
    {
        public DatabaseCreateException(Exception innerException)
            : base(innerException.Message, innerException)
        {
        }
    }
}
