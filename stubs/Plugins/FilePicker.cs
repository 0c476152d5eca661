// Stand-in for Xam.Plugin.FilePicker, which no registry here serves: the phone's picker screen becomes a
// question on the console, answered with a file's path; an empty line cancels.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.FilePicker.Abstractions;

namespace Plugin.FilePicker
{
    public static class CrossFilePicker
    {
        public static FilePickerImplementation Current { get; } = new FilePickerImplementation();
    }

    public class FilePickerImplementation
    {
        public Task<FileData> PickFile()
        {
            Console.WriteLine("pick a file:");
            var path = Console.ReadLine();
            return Task.FromResult(string.IsNullOrWhiteSpace(path) ? null : new FileData(path.Trim()));
        }
    }
}

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        public FileData(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }

        /// <summary>
        /// The picked file's name without its extension.
        /// </summary>
        public string FileName => Path.GetFileNameWithoutExtension(FilePath);

        public Stream GetStream() => File.OpenRead(FilePath);
    }
}
