/*
 * Deletes a list of files, creates a folder under the user's temp path, and lists files created
 * before a given day. Each method catches its own exceptions and falls back to doing nothing, to
 * the temp root, or to an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using PELSANIA.RALSAVEL.Paczki.UI;

namespace PELSANIA.RALSAVEL.Paczki.Core
{
    public static class FileFolderTools
    {
        public static void RemoveFilesAndFolder(List<string> L, bool RemoveFolder = false)
        {
            if (L.Count > 0)
            {
                // The folder is taken from the first path only, so the emptiness check and the
                // optional removal apply to that one folder.
                string folder = Path.GetDirectoryName(L.First());
                try
                {
                    // A failure on any file ends the loop and is swallowed, so the files after it
                    // stay in place and the folder is never checked.
                    foreach (String _file in L)
                    {
                        File.Delete(_file);
                    }

                    // Only files are counted. A folder that holds just subfolders passes this
                    // test, and the non-recursive Directory.Delete then throws, which the catch
                    // absorbs.
                    if (Directory.GetFiles(folder).Count() == 0)
                    {
                        if (RemoveFolder == true)
                            Directory.Delete(folder);
                    }
                }
                catch { }
            }
        }

        public static string TryToCreateTmpFolder(string _Level0Path = null, Komunikaty kom = null)
        {
            if (_Level0Path == null)
                _Level0Path = Path.GetTempPath();
            else
                _Level0Path = Path.GetTempPath() + _Level0Path;

            try
            {
                if (!Directory.Exists(_Level0Path))
                    Directory.CreateDirectory(_Level0Path);

                return _Level0Path;
            }
            catch (Exception)
            {
                return Path.GetTempPath();
            }
        }

        public static List<string> GetPreviousFiles(string _Path, string _Criteria, DateTime _date, Komunikaty kom = null)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(_Path);
                // The search is recursive and compares against midnight of _date: a file created
                // at 23:59 the day before matches, but one created at 00:01 on _date does not.
                return directory.GetFiles(_Criteria, System.IO.SearchOption.AllDirectories).Where(x => x.CreationTime < _date.Date).Select(x => x.FullName).ToList();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }
    }
}
