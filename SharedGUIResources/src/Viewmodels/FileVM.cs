using System.IO;

namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// A file as shown in the history lists: its full path and the name it is shown by.
    /// </summary>
    public class FileVM
    {
        public FileVM()
        {
        }

        /// <summary>
        /// The file is shown by its file name, e.g. "a.rdf" for "C:\data\a.rdf".
        /// </summary>
        public FileVM(string filePath)
        {
            FilePath = filePath;
            FriendlyName = Path.GetFileName(filePath);
        }

        public string FilePath { get; set; }

        public string FriendlyName { get; set; }

        /// <summary>
        /// Combo boxes and text blocks bound to a FileVM show its friendly name.
        /// </summary>
        public override string ToString()
        {
            return FriendlyName;
        }
    }
}
