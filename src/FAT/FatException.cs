/*
 * An exception that carries only a message and adds no other data.
 */
using System;

namespace WinFileSearch.FAT
{

    class FatException : Exception
    {
        public FatException(string message) : base(message) { }
    }
}
