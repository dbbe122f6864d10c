using System;

namespace AlarmDiskShared {
    /// <summary>
    /// A type that can be stored as one line of text and read back from it.
    /// </summary>
    public interface IDataString {
        string ToDataString();
        bool FromDataString(String buffer);
    }
}
