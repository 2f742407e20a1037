using System;
using System.Drawing;

namespace dnget
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                DisplayInfo();
                return;
            }

            // A lone "?" or "-?" shows help instead of being treated as a URL.
            if (args.Length == 1 && (args[0].Trim() == "?" || args[0].Trim() == "-?"))
            {
                DisplayInfo();
                return;
            }

            MainProcess(args);
        }

        /// <summary>
        /// Displays information about this program and usage.
        /// </summary>
        private static void DisplayInfo()
        {
            System.Version MyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            Console.WriteLine("Program information - dnget.exe");
            Console.WriteLine("");
            Console.WriteLine("(C) 2009, 2010, 2011 - by Sample Author  author@mail.example");
            Console.WriteLine("ver " + MyVersion.Major + "." + MyVersion.Minor + "." + MyVersion.Build);
            Console.WriteLine("Licensed under: GNU General Public License (GPL)");
            Console.WriteLine("Source and support can be found here: http://dnget.example/");
            Console.WriteLine("");
            Console.WriteLine("How to use:");
            Console.WriteLine("dnget WebURL [SaveFileName]");
            Console.WriteLine("...where WebURL is the fully qualified URL of the desired resource.");

            Console.WriteLine("...SaveFileName is the name of the file to save.");

            Console.Write("...If SaveFileName is not specified, a pseudo-random filename will be used.");
            Console.WriteLine("  Output filename will be in the format of mmddyyrrrr.ext");
            Console.WriteLine("...mm=Month");
            Console.WriteLine("...dd=Day");
            Console.WriteLine("...yy=Year");
            Console.WriteLine("...rrrr=Random numbers of characters.");
            Console.WriteLine("...ext=the extension that matches the retrieved MIME type.");

            Console.WriteLine("");
        }

        private static void MainProcess(string[] args)
        {
            string URL = CheckURL(args[0]);
            // CheckURL returns an empty string for anything it rejects.
            if (URL == "")
            {
                Console.WriteLine("Error: " + args[0] + " is not a valid URL.");
                return;
            }

            string OutFileName = "";
            // Arguments after the second one are ignored.
            if (args.Length >= 2)
            {
                OutFileName = args[1].Trim();
            }
            
            CmdReturn CmdReturnData = GetFileFromHTTP(URL, OutFileName);
            // Errors are already printed inside GetFileFromHTTP, so nothing is written here on
            // failure.
            if (CmdReturnData.ResultFilename != "")
            {
                Console.WriteLine(CmdReturnData.ResultFilename + " was received.");
            }
        }

        /// <summary>
        /// Returns a URL that C# can use.
        /// </summary>
        /// <param name="PassedURL"></param>
        /// <returns></returns>
        private static string CheckURL(string PassedURL)
        {
            string URL = "";
            string[] BreakURL;

            // A scheme-relative URL such as //host/path is given http.
            if (PassedURL.StartsWith("//"))
            { // URL is missing protocol
                URL = "http:" + PassedURL;
                return URL;
            }
            else
            { // URL might be complete
                // The split limit of 2 keeps any later colons, such as a port, in the second part.
                BreakURL = PassedURL.Split(new char[] { ':' }, 2);
                if (BreakURL.Length == 2)
                {
                    if (BreakURL[0].ToLower() == "http" || BreakURL[0].ToLower() == "https")
                    { // Protocol is http or https.
                        // The original string is returned unchanged. Any other scheme leaves URL
                        // empty, and the caller treats empty as invalid.
                        URL = PassedURL;
                    }
                }
            }

            return URL;
        }



        /// <summary>
        /// Performs a GET request to a supplied web server using normal HTTP.
        /// Use as a proxy is not supported in this version.
        /// </summary>
        /// <param name="ResourceName">Full URL of the resource to download</param>
        /// <param name="OutFileName">The name of a file to save the response as.</param>
        /// <returns></returns>
        protected static CmdReturn GetFileFromHTTP(string ResourceName, string OutFileName)
        {
            CmdReturn CmdReturnData = new CmdReturn();

            System.Net.HttpWebResponse resp = null;
           
            try
            {   // Make request
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(ResourceName);
                resp = (System.Net.HttpWebResponse)req.GetResponse();
                
                System.IO.Stream theStream = resp.GetResponseStream();
                string ReturnFile;
                if (OutFileName == "")
                {
                    // The extension is empty when the content type is not one ExtFromHTTPType
                    // recognises, so the file then has no extension.
                    ReturnFile = DNRandomFilename(ExtFromHTTPType(resp.ContentType));
                }
                else
                {
                    // Reached only with a non-empty name, so Substring has at least one character
                    // to inspect. A trailing backslash marks a folder, and a generated name is
                    // appended to it.
                    if (OutFileName.Substring(OutFileName.Length -1, 1) == "\\")
                    {
                        ReturnFile = OutFileName + DNRandomFilename(ExtFromHTTPType(resp.ContentType));
                    }
                    else
                    {
                        ReturnFile = OutFileName;
                    }
                }
                // ResultFilename must be set before FileType is read on the next line, because
                // FileType is derived from the extension of this name.
                CmdReturnData.ResultFilename = ReturnFile;
                // Only names ending in an image extension go through the graphics library;
                // everything else, including names with no extension, is copied byte for byte.
                if (CmdReturnData.FileType == "IMG")
                {
                    System.Drawing.Image.FromStream(theStream).Save(CmdReturnData.ResultFilename);
                }
                else
                {
                    using (System.IO.FileStream FS = new System.IO.FileStream(CmdReturnData.ResultFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        CopyStream(theStream, FS);
                    }
                }

                // The response itself is closed in the finally block, also after an exception.
                theStream.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error processing " + ResourceName);
                Console.WriteLine(e.Message + "\r\nCheck your save path and source URL for valid resource.");
                // Clearing the name signals failure to MainProcess, which then prints no success
                // line.
                CmdReturnData.ResultFilename = "";
            }
            finally
            {
                if (resp != null)
                {
                    resp.Close();
                }
            }
            return CmdReturnData;

        }

        /// <summary>
        /// Determines an appropriate file extension for the MIME type.
        /// </summary>
        /// <param name="ContentType"></param>
        /// <returns>The file extension to use as the filename extension.</returns>
        protected static string ExtFromHTTPType(string ContentType)
        {
            string Extension = "";

            // Upper-casing makes the checks below case-insensitive. Contains also matches
            // parameters such as "; charset=...".
            string TmpString = ContentType.Trim().ToUpper();
            if (TmpString.Contains("IMAGE/"))
            {
                if (TmpString.Contains("/JPEG"))
                {
                    Extension = ".jpg";
                }
                else if (TmpString.Contains("/GIF"))
                {
                    Extension = ".gif";
                }
                else if (TmpString.Contains("/PNG"))
                {
                    Extension = ".png";
                }
                else if (TmpString.Contains("/BMP"))
                {
                    Extension = ".bmp";
                }
            }
            else if (TmpString.Contains("TEXT/"))
            {
                if (TmpString.Contains("/HTML"))
                {
                    Extension = ".htm";
                }
                else if (TmpString.Contains("/XML"))
                {
                    Extension = ".xml";
                }
                else if (TmpString.Contains("/CSV"))
                {
                    Extension = ".csv";
                }
                else if (TmpString.Contains("/CSS"))
                {
                    Extension = ".css";
                }
                else if (TmpString.Contains("/RICHTEXT") || TmpString.Contains("/RTF"))
                {
                    Extension = ".rtf";
                }
                else
                {
                    // Any other text/ subtype falls back to .txt, while unknown image/ and
                    // application/ subtypes get no extension.
                    Extension = ".txt";
                }
            }
            else if (TmpString.Contains("APPLICATION/"))
            {
                if (TmpString.Contains("/PDF"))
                {
                    Extension = ".pdf";
                }
                else if (TmpString.Contains("/RICHTEXT") || TmpString.Contains("/RTF"))
                {
                    Extension = ".rtf";
                }
                else if (TmpString.Contains("/POSTSCRIPT"))
                {
                    Extension = ".ps";
                }
                else if (TmpString.Contains("/ZIP"))
                {
                    Extension = ".zip";
                }
                else if (TmpString.Contains("/XML"))
                {
                    Extension = ".xml";
                }
            }
            // Empty when nothing matched. Callers then append nothing to the generated name.
            return Extension;
        }

        /// <summary>
        /// Produces the file for the download
        /// </summary>
        /// <param name="input">The stream from Internet transaction.</param>
        /// <param name="output">The stream representing the local file.</param>
        protected static void CopyStream(System.IO.Stream input, System.IO.Stream output)
        {
            // Copying fails once more than 16,777,216 bytes (16 MiB) have been read.
            long bytesLeft = 4096L * 4096;
            byte[] buffer = new byte[4096];
            int bytesRead;
            while (true)
            {
                bytesRead = input.Read(buffer, 0, buffer.Length);
                if (bytesRead <= 0)
                {
                    return;
                }
                output.Write(buffer, 0, bytesRead);
                // The counter drops by the bytes read, so small reads from a slow stream use up
                // the limit no faster than full buffers do.
                bytesLeft -= bytesRead;
                if (bytesLeft < 0)
                {
                    // The caller's catch block reports this as a failed download.
                    throw new System.IO.IOException("Timeout or download too large.");
                }
            }
        }

        /// <summary>
        /// Generates an output filename in the format of: mmddyyrrrr.ext 
        /// where mm=month, dd=day of month, yy=year, rrrrr=pseudo random number, ext=file extension
        /// </summary>
        /// <param name="Extension">File extension matching content-type.</param>
        /// <returns></returns>
        protected static string DNRandomFilename(string Extension)
        {
            System.Random RndGen = new Random();
            // Yields 0 to 9998 with no zero padding, so this part is one to four digits long.
            int RandomNumber = RndGen.Next(0, 9999);
            // On 14 March 2011, a value of 257 and ".jpg" give "031411257.jpg", while a value of
            // 4821 gives "0314114821.jpg".
            return DateTime.Now.ToString("MMddyy") + RandomNumber.ToString() + Extension;
        }
    } // of Program

    /// <summary>
    /// Output for the program request.
    /// </summary>
    public class CmdReturn
    {
        /// <summary>
        /// The short command received.
        /// </summary>
        public string ShortCommand = "";

        /// <summary>
        /// The original request.
        /// </summary>
        public string RawCommand = "";

        /// <summary>
        /// The file that was retrieved.  Empty when the file could not be retrieved.
        /// </summary>
        public string ResultFilename = "";
        /// <summary>
        /// A comment on the request/response.
        /// </summary>
        public string Comment = "";

        /// <summary>
        /// Returns a summary of the file type retrieved.
        /// </summary>
        public string FileType
        {
            get
            {
                string retVal = "UNK";
                // A blank name means nothing was retrieved, so the result stays UNK.
                if (ResultFilename.Trim() != "")
                {  // Assumes a file name was actually returned
                    // The extension is upper-cased and stripped of its dot to compare against the
                    // lists below. For "a.Jpg" this gives "JPG".
                    string MyExtension = System.IO.Path.GetExtension(ResultFilename).ToUpper().Replace(".","");
                    if (MyExtension == "")
                    {
                        // An empty extension would match every Contains test below, so it is
                        // returned as UNK first.
                        return retVal;
                    }
                    // Each test asks whether the extension appears inside the list string, and the
                    // first match wins.
                    if ("JPG~JPEG~BMP~GIF~PNG~".Contains(MyExtension))
                    {
                        retVal = "IMG";
                    }
                    else if ("PDF".Contains(MyExtension))
                    {
                        retVal = "PDF";
                    }
                    else if ("HTML~HTM".Contains(MyExtension))
                    {
                        retVal = "HTM";
                    }
                    else if ("TXT~TEXT~CSV".Contains(MyExtension))
                    {
                        retVal = "TXT";
                    }
                    else if ("CSV".Contains(MyExtension))
                    {
                        retVal = "CSV";
                    }
                    else if ("XML".Contains(MyExtension))
                    {
                        retVal = "XML";
                    }
                    else if ("RTF".Contains(MyExtension))
                    {
                        retVal = "RTF";
                    }
                    else if ("CSS".Contains(MyExtension))
                    {
                        retVal = "CSS";
                    }
                    else if ("ZIP".Contains(MyExtension))
                    {
                        retVal = "ZIP";
                    }
                }
                return retVal;
            }
        }

    }

}
