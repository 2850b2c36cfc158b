/*
 * Trace listener that appends to a file and checks the file's size before each write. Once the
 * file is larger than the byte limit, it becomes the single ".bak" copy and writing continues in a
 * fresh file.
 */
using System.Diagnostics;
using System.IO;

namespace GallaVia
{
    public sealed class RollingTextWriterTraceListener : TextWriterTraceListener
    {
        private readonly string _filePath;
        private readonly long _maxBytes;

        public RollingTextWriterTraceListener(string filePath, long maxBytes)
            : base(filePath)
        {
            _filePath = filePath;
            _maxBytes = maxBytes;
        }

        private void CheckSizeAndRoll()
        {
            try
            {
                // Flushing first makes the on-disk length include everything written so far.
                Writer?.Flush();

                var lInfo = new FileInfo(_filePath);
                if (!lInfo.Exists)
                    return;

                if (lInfo.Length <= _maxBytes)
                    return;

                // The writer must release the file before it can be renamed. Any older backup is
                // deleted first because File.Move fails when the target exists, so only one
                // generation is kept.
                Writer.Close();

                try
                {
                    string lBakPath = _filePath + ".bak";
                    if (File.Exists(lBakPath))
                        File.Delete(lBakPath);

                    File.Move(_filePath, lBakPath);
                }
                finally
                {
                    Writer = new StreamWriter(_filePath, true);
                }
            }
            catch
            {
                // Trace logging nesmie zhodiť aplikáciu.
            }
        }

        public override void Write(string message)
        {
            CheckSizeAndRoll();
            base.Write(message);
        }

        public override void WriteLine(string message)
        {
            CheckSizeAndRoll();
            base.WriteLine(message);
            // Flushing after every line keeps the file length current for the next size check.
            this.Flush();
        }
    }
}
