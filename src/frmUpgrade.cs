/*
 * When the form loads, it looks for a package in the Update subfolder of the current directory. If
 * there is none, it launches the main executable and exits. Otherwise it extracts the first file
 * there as a zip archive over the current directory, deletes the Update folder, relaunches the
 * executable and opens update.log if one exists. UnZip handles archive format errors itself by
 * showing a message and returning false. Any other exception reaches the load handler's catch,
 * which shows the message and exits.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Upgrade
{
    public partial class frmUpgrade : Form
    {

        public frmUpgrade()
        {
            InitializeComponent();
        }

        private void frmUpgrade_Load(object sender, EventArgs e)
        {
            string packageFile = "update.zip";
            string appFolder = Environment.CurrentDirectory;
            // A missing Update folder yields null and an empty one yields a zero-length array;
            // both take the launch-and-exit branch.
            string[] updateFiles = Directory.Exists(appFolder + @"\Update") ? Directory.GetFiles(appFolder + @"\Update") : null;
            if (updateFiles == null || updateFiles.Length == 0)
            {
                Process.Start(string.Format("{0}\\EasyKao.exe", Environment.CurrentDirectory));
                Application.Exit();
                return;
            }
            else
            {
                // Only the first path GetFiles returns is extracted; other files in the folder are
                // removed later by the recursive folder delete.
                packageFile = updateFiles[0];
            }
            try
            {
                if (!UnZip(packageFile, appFolder))
                {
                    Application.Exit();
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Application.Exit();
                return;
            }
            // Lets pending window messages be processed before the Update folder is deleted and
            // the program restarted.
            Application.DoEvents();
            // Runs only when UnZip returned true; a false or an exception thrown out of it skips
            // the delete and restart.
            Directory.Delete(appFolder + @"\Update", true);
            Process.Start(string.Format("{0}\\EasyKao.exe", Environment.CurrentDirectory));
            string logFile = Environment.CurrentDirectory + @"\update.log";
            if (File.Exists(logFile))
            {
                // The log opens only after the main executable has been started again.
                Process.Start(Environment.SystemDirectory + @"\notepad.exe ", logFile);
            }
            Application.Exit();
        }

        public bool UnZip(string sourceFile, string destinationFolder)
        {
            bool succeeded = true;
            try
            {
                // Entries are read in sequence: each Read below returns bytes of the current entry
                // only and returns 0 at that entry's end.
                using var s = new ZipInputStream(File.OpenRead(sourceFile));
                ZipEntry theEntry;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    string entryFolder = destinationFolder;
                    string fileName = Path.GetFileName(theEntry.Name);
                    // A name ending in a separator gives an empty file name, so directory entries
                    // are skipped; folders are created from each file's own path instead.
                    if (fileName != string.Empty)
                    {
                        // Entries with zero compressed size are skipped, so no file is created or
                        // replaced for them.
                        if (theEntry.CompressedSize == 0)
                            continue;
                        string destRoot = Path.GetFullPath(destinationFolder);
                        // The trailing separator stops a sibling such as C:\App2 from passing the
                        // prefix test against C:\App.
                        if (!destRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            destRoot += Path.DirectorySeparatorChar;
                        }
                        string entryPath = Path.GetFullPath(destinationFolder + "\\" + theEntry.Name);
                        // For example, with root C:\App\ the entry ..\x.dll resolves to C:\x.dll,
                        // fails this test and is skipped.
                        if (!entryPath.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        entryFolder = Path.GetDirectoryName(entryPath);
                        if (!Directory.Exists(entryFolder))
                        {
                            Directory.CreateDirectory(entryFolder);
                        }
                        //检查前一文件是否存在，存在则删除之
                        if (File.Exists(entryPath))
                        {
                            File.Delete(entryPath);
                        }
                        using FileStream theDestFile = File.Create(entryPath);
                        int size = 2048;
                        byte[] data = new byte[2048];
                        while (true)
                        {
                            // Read returns 0 once the current entry is exhausted, which ends the
                            // copy; GetNextEntry then moves on.
                            size = s.Read(data, 0, data.Length);
                            if (size > 0)
                            {
                                theDestFile.Write(data, 0, size);
                            }
                            else
                            {
                                break;
                            }
                        }
                        theDestFile.Close();                    
                        Application.DoEvents();           
                    }
                }

                s.Close();
            }
            catch (ZipException ex)
            {
                MessageBox.Show(ex.Message, "错误");
                succeeded = false;
            }
            return succeeded;
        }
    }
}
