/*
 * Enums and delegate types for the zip code. They cover size and option choices where Default
 * equals Never, two compression methods, and callbacks that open, close or write an entry's stream
 * by name or choose a compression level per file. They also list the choices for existing files
 * and for entry sources.
 */
namespace Ionic.Zip
{
    /// <summary>
    /// Default and Never are both 0, so the two names compare equal.
    /// </summary>
    public enum Zip64Option
    {
        Default = 0,
        Never = 0,
        AsNecessary = 1,
        Always = 2
    }
    
    public enum ZipOption
    {
        Default = 0,
        Never = 0,
        AsNecessary = 1,
        Always = 2
    }
    
    public enum CompressionMethod
    {
        None = 0,
        Deflate = 0x08,
    }

    public delegate System.IO.Stream OpenDelegate(string entryName);

    public delegate void CloseDelegate(string entryName, System.IO.Stream stream);

    public delegate void WriteDelegate(string entryName, System.IO.Stream stream);

    public delegate Ionic.Zlib.CompressionLevel SetCompressionCallback(string localFileName,string fileNameInArchive);

    public enum ExtractExistingFileAction
    {
        Throw,
        OverwriteSilently,
        DoNotOverwrite,
        InvokeExtractProgressEvent,
    }
    

    public enum ZipEntrySource
    {
        None,
        FileSystem,
        Stream,
        ZipFile,
        WriteDelegate,
        JitStream,
        ZipOutputStream,
    }
}
