/*
 * Links a version number to an entry. EntryNumber is the entry's position in IrNBConfig.Entries,
 * or a binary slot number until BinaryConfigFiler renumbers it.
 */
using System;

namespace ConfigLib
{
    public class ConfigMapEntry
    {
        int _version;
        int _entryNumber;

        public int Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public int EntryNumber
        {
            get { return _entryNumber; }
            set { _entryNumber = value; }
        }
    }
}
