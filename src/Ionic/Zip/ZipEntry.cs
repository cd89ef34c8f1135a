/*
 * Small enums for the zip entry code: the crypto direction, how an error is handled, and timestamp
 * kinds as combinable bit flags.
 */
using System;

using Ionic.Zlib;
using Interop= System.Runtime.InteropServices;
using EncryptionAlgorithm = Ionic.Zip.EncryptionAlgorithm;


namespace Ionic.Zip
{
    internal enum CryptoMode
    {
        Encrypt,
        Decrypt
    }

    public enum ZipErrorAction
    {
        Throw,
        Skip,
        Retry,
        InvokeErrorEvent
    }


    [Flags]
    public enum ZipEntryTimestamp
    {
        None = 0,
        DOS = 1,
        Windows = 2,
        Unix = 4,
        InfoZip1 = 8
    }
}
