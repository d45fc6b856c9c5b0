/*
 * Holds two separate types. TargetApp is a bag of string settings that all start empty, except
 * sKeysXfer2, which starts as "o", and sSpotImportWindow, which is left null. TemporaryFile
 * creates an empty, randomly named .wav file and deletes it on Dispose or finalization while
 * canDeleted is true.
 */
using System;
using System.IO;

namespace ElveZo
{
    class TargetApp
    {
        public string sTargetApp { get; set; }
        public string sTargetAppProc { get; set; }
        public string sKeysXfer1 { get; set; }
        public string sKeysXfer2 { get; set; }
        public string sKeysSpot1 { get; set; }
        public string sKeysSpot2 { get; set; }
        public string sImportPoolEng { get; set; }
        public string sImportPoolDeutsch { get; set; }
        public string sImportTrackEng { get; set; }
        public string sImportTrackDeutsch { get; set; }
        public string sSpotImportWindow { get; set; }

        public TargetApp()
        {
            this.sTargetApp = "";
            this.sTargetAppProc = "";
            this.sKeysXfer1 = "";
            this.sKeysXfer2 = "o";
            this.sKeysSpot1 = "";
            this.sKeysSpot2 = "";
            this.sImportPoolEng = "";
            this.sImportPoolDeutsch = "";
            this.sImportTrackEng = "";
            this.sImportTrackDeutsch = "";
        }
    }

    public class TemporaryFile : IDisposable
    {
        public TemporaryFile(): this(Path.GetTempPath())
        {
            canDeleted = true;
        }

        public TemporaryFile(string directory)
        {
            canDeleted = true;
            // The random name's extension is replaced with "wav", and the file is created at once.
            Create(Path.Combine(directory, Path.ChangeExtension(Path.GetRandomFileName(), "wav")));
        }

        ~TemporaryFile()
        {
            if (canDeleted)
            {
                Delete();
            }
        }

        public void Dispose()
        {
            if (canDeleted)
            {
                Delete();
            }
            // Suppressing finalization stops the finalizer from trying to delete the file a second
            // time.
            GC.SuppressFinalize(this);
        }

        public string FilePath { get; private set; }
        /// <summary>
        /// Setting canDeleted to false keeps the file on disk after disposal.
        /// </summary>
        public bool canDeleted { get; set; }  

        private void Create(string path)
        {
            FilePath = path;
            // The stream is opened and closed at once, leaving a zero-byte file.
            using (File.Create(FilePath)) { }
        }

        private void Delete()
        {
            File.Delete(FilePath);
            FilePath = null;
        }
    }
}
