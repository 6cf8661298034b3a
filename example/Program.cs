// Does what a native caller of the exports does: raw handles, UTF-16 string pointers and
// out-locations read back, each returned block released through FreeBuffer.
//   extract FILE [SETTINGS_JSON]
//   detect FILE [SETTINGS_JSON]
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Ceres.DocParsing.Native;

// Runs one of the two exports on a file named on the command line: extract passes the opened
// file's OS handle to Dprt.ExtractText, and detect copies the file's bytes into a stream handle
// from StreamExports for Dprt.DetectFormat. Each prints the return code and then the returned
// text, and the optional settings string stays in task memory until the finally block.
if (args.Length < 2 || (args[0] != "extract" && args[0] != "detect"))
{
    Console.Error.WriteLine("usage: extract|detect FILE [SETTINGS_JSON]");
    // Exit code 2 marks a usage error, and a completed run returns 0 whatever code the export
    // gave.
    return 2;
}

nint settings = args.Length > 2 ? Marshal.StringToCoTaskMemUni(args[2]) : 0;
try
{
    unsafe
    {
        if (args[0] == "extract")
        {
            using var file = File.OpenHandle(args[1]);
            nint response = 0;
            int responseSize = 0;
            // Addresses of stack locals serve as the out-locations, so nothing needs pinning, and
            // the export writes a pointer and a length into them.
            int rc = Dprt.ExtractText(file.DangerousGetHandle(), settings, (nint)(&response), (nint)(&responseSize));
            Console.WriteLine(rc);
            // The length is a count of UTF-16 characters, which is what PtrToStringUni takes.
            Console.WriteLine(Marshal.PtrToStringUni(response, responseSize));
            Dprt.FreeBuffer(response);
        }
        else
        {
            byte[] data = File.ReadAllBytes(args[1]);
            nint stream = StreamExports.CreateMemoryStream();
            fixed (byte* dataRaw = data)
            {
                StreamExports.WriteToStream(stream, data.Length, dataRaw);
            }
            nint format = 0, error = 0;
            int formatSize = 0, errorSize = 0;
            int rc = Dprt.DetectFormat(stream, settings, (nint)(&format), (nint)(&formatSize), (nint)(&error), (nint)(&errorSize));
            Console.WriteLine(rc);
            Console.WriteLine(format == 0 ? "" : Marshal.PtrToStringUni(format, formatSize));
            if (error != 0)
            {
                Console.WriteLine(Marshal.PtrToStringUni(error, errorSize));
            }
            Dprt.FreeBuffer(format);
            Dprt.FreeBuffer(error);
            StreamExports.DeleteStream(stream);
        }
    }
}
finally
{
    Marshal.FreeCoTaskMem(settings);
}
return 0;
