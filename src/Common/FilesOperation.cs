/*
 * Writes text to files and copies directory trees on disk. SaveFile makes sure the target folder
 * exists through CreateDirectory, then appends the content under a lock shared by every instance,
 * so writers in one process never interleave their output. The copy helpers recurse depth-first:
 * copyDirectory copies a folder's files through copyFile, then repeats for each subfolder.
 */
using System;
using System.Linq;
using System.Text;

using System.ServiceModel;
using System.ServiceModel.Description;


using System.IO;


namespace BarcodeScanning.Common
 {
    /// <summary>
    /// 文件操作类
    /// </summary>
    public class FilesOperation
    {
        /// <summary>
        /// Static, so the lock covers all FilesOperation instances, including the new one Log
        /// creates for each entry.
        /// </summary>
        private static object lockHelper = new object();

        /// <summary>
        /// 保存文件
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public bool SaveFile(string path, string fileName, string content,string encoding= "UTF-8")
        {
            try
            {
                bool blnResult = false;
                lock (lockHelper)
                {
                    try
                    {
                        //如果目录不存在，则创建一个
                        CreateDirectory(path);
                        //不存在则创建  
                        using (FileStream f1 = new FileStream(path + fileName, FileMode.Append, FileAccess.Write))
                        {
                            using (StreamWriter wr1 = new StreamWriter(f1, Encoding.GetEncoding(encoding)))
                            {
                                wr1.Write(content);
                            }
                        }
                        blnResult = true;
                    }
                    catch
                    {
                    }
                }
                // Any failure inside the lock, such as an unknown encoding name, leaves blnResult
                // false, so callers get false instead of an exception.
                return blnResult;
            }
            catch (Exception)
            {
                return false;
            }
        }
       



        /// <summary>
        /// 创建文件存储目录
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public   bool CreateDirectory(string path)
        {
            try
            {
                // Returns false both when the folder already exists and when creation fails, so
                // false does not mean the folder is missing; SaveFile ignores the result and
                // relies on opening the file to fail if the folder is truly absent.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);//创建存储文件的文件夹
                }
                else
                {
                    return false;
                }  
                return true;
            }

            catch (Exception)
            {
                return false;
            }
        }


        #region 复制文件夹和文件

        /// <summary>
        /// 复制文件夹
        /// </summary>
        /// <param name="sourceDirectory"></param>
        /// <param name="destDirectory"></param>
        public static void copyDirectory(string sourceDirectory, string destDirectory)
        {
            //检查目标目录是否存在如果不存在则新建之  
            if (!Directory.Exists(sourceDirectory))
                Directory.CreateDirectory(sourceDirectory);
            if (!Directory.Exists(destDirectory))
                Directory.CreateDirectory(destDirectory);

            copyFile(sourceDirectory, destDirectory);//先拷贝目录下的文件  

            string[] directions = Directory.GetDirectories(sourceDirectory);
            foreach (string sourceDir in directions)
            {
                string destDir = destDirectory + @"\" + sourceDir.Substring(sourceDirectory.Length);
                copyDirectory(sourceDir, destDir);
            }
        }

        public static void copyFile(string sourceDirectory, string destDirectory)
        {
            string[] filenames = Directory.GetFiles(sourceDirectory);//文件拷贝  
            foreach (string sourceFile in filenames)
            {
                // The file's name relative to the source is appended after a backslash: source
                // C:\a\ with file C:\a\x.txt gives x.txt, so the target is D:\b\x.txt for
                // destination D:\b.
                string destFile = destDirectory + @"\" + sourceFile.Substring(sourceDirectory.Length);
                if (File.Exists(destFile))
                {
                    File.Copy(sourceFile, destFile, true);
                }
                else
                {
                    File.Copy(sourceFile, destFile);
                }

            }
        }

        #endregion



    }
}
