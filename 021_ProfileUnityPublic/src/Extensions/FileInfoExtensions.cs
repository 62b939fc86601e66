/*
 * Creates the file when it is missing, optionally writing initial text, then stamps its last
 * access and write times with one local time; an existing file's contents stay untouched.
 */
namespace ProfileUnity.Public.Extensions
{
    public static partial class FileInfoExtensions
    {
        public static void Touch(
                this System.IO.FileInfo fileInfo,
                string contents = ""
            )
        {
            // Refresh discards cached metadata so that Exists reflects the disk now.
            fileInfo.Refresh();

            var now = System.DateTime.Now;

            if (!fileInfo.Exists)
            {
                //If file doesn't exist, create it.
                using var writer = fileInfo.CreateText();
                // The writer is disposed at the end of this block, so the file is closed before
                // its timestamps are set.
                if (contents.IsNotEmpty()) writer.Write(contents);
            }

            fileInfo.LastAccessTime = now;
            fileInfo.LastWriteTime = now;
        }
    }
}
