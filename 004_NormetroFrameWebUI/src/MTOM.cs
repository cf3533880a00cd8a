/*
 * A SOAP service for moving files in chunks to and from an upload folder named "Server", which is
 * mapped under the application. For an upload, the chunk at offset 0 must come first, because only
 * that call creates or truncates the file. Later chunks are written at their offsets, and
 * CheckFileHash gives an MD5 of the finished file to compare. A download loops DownloadChunk with
 * a rising offset, using GetFileSize to know when to stop. Every file name passes through
 * GetUploadFile, which rejects names that resolve outside the folder. Errors reach the client as
 * SoapExceptions raised by CustomSoapException.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Xml;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// 大文件上传接口
    /// </summary>
    [WebService(Namespace = "http://www.codeproject.com/soap/MTOMWebServices.asp")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]

    public class MTOM : WebService
    {
        /// <summary>
        /// Runs for each request's service instance. The relative "Server" is resolved against the
        /// application with Server.MapPath, and the folder is created if it is missing.
        /// </summary>
        public MTOM()
        {
            string path = "Server";

            if (Path.IsPathRooted(path))
                UploadPath = path;
            else
                UploadPath = Server.MapPath(path);

            if (!Directory.Exists(UploadPath))
                Directory.CreateDirectory(UploadPath);
        }

        string UploadPath;

        /// <summary> 测试接口是否正常
        /// </summary>
        [WebMethod]
        public string Test()
        {
            // A round trip to the shared provider, so an answer shows that both the service and
            // the database respond.
            return DB.ExecuteScalar("getsysdate");
        }

        public IDataProvider DB
        {
            get
            {
                return APIFunc.DB;
            }
        }

        /// <summary> 获取附件上传大小限制
        /// </summary>
        [WebMethod]
        public long GetMaxRequestLength()
        {
            try
            {
                // MaxRequestLength is in kilobytes. Any failure while reading it, such as a
                // missing section, is rethrown by CustomSoapException as a SoapException.
                return (ConfigurationManager.GetSection("system.web/httpRuntime") as HttpRuntimeSection).MaxRequestLength;
            }
            catch (Exception ex)
            {
                CustomSoapException(ex.GetType().Name, ex.Message);
                return 4096L;
            }
        }

        /// <summary> 从Buffer里面读取数据，附加到文件中(如果文件不存在就创建)。被AppendChunk()调用。
        /// </summary>
        /// <param name="FileName">文件名</param>
        /// <param name="buffer">附加数据</param>
        /// <param name="Offset">偏移量，也就是文件该点的大小。如果为0则表明是一个新的文件。否则进行校验。</param>
        [WebMethod]
        public void AppendChunk(string FileName, byte[] buffer, long Offset)
        {
            string file = GetUploadFile(FileName);

            Func.CreateDir(file);

            // File.Create on an existing file truncates it to zero, so resending offset 0 restarts
            // an upload. For any other offset the file must already exist, or FileMode.Open
            // throws.
            if (Offset == 0)
                File.Create(file).Close();

            using (FileStream target = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                // Writes at the given position and overwrites what is there. For example, Offset
                // 1048576 with a 65536-byte buffer fills bytes 1048576 to 1114111, so a repeated
                // chunk replaces itself and is not appended twice.
                target.Seek(Offset, SeekOrigin.Begin);
                target.Write(buffer, 0, buffer.Length);
            }
        }

        /// <summary> 从Offset开始，读取长度为BufferSize的数据
        /// </summary>
        /// <param name="FileName">文件名</param>
        /// <param name="Offset">偏移量</param>
        /// <param name="BufferSize">数据长度</param>
        [WebMethod]
        public byte[] DownloadChunk(string FileName, long Offset, int BufferSize)
        {
            string file = GetPath(FileName);
            if (!File.Exists(file))
            {
                CustomSoapException("文件不存在", string.Format("文件 {0} 不存在", file));
            }
            // Offset equal to the file length passes this check, and the read below then returns
            // an empty array, which the caller can treat as end of file.
            long currsize = new FileInfo(file).Length;
            if (Offset > currsize)
            {
                CustomSoapException("下载文件失败", string.Format("文件大小 {0}, 接收了 {1}", currsize, Offset));
            }
            try
            {
                byte[] tmp;
                int size;

                using (FileStream target = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    target.Seek(Offset, SeekOrigin.Begin);
                    tmp = new byte[BufferSize];
                    size = target.Read(tmp, 0, BufferSize);
                }
                // When Read returns less than BufferSize, the result is trimmed to the bytes read.
                // For example, a 100-byte file read at Offset 90 with BufferSize 64 gives size 10
                // and a 10-byte array.
                if (size != BufferSize)
                {
                    byte[] s = new byte[size];
                    Array.Copy(tmp, s, size);
                    return s;
                }
                return tmp;
            }
            catch (Exception ex)
            {
                CustomSoapException("读取文件失败", ex.Message);
                return null;
            }
        }

        /// <summary> 获取文件的长度
        /// </summary>
        /// <param name="FileName">文件名</param>
        [WebMethod]
        public long GetFileSize(string FileName)
        {
            string file = GetPath(FileName);
            if (!File.Exists(file))
            {
                // Returns 0 both for a missing file and for an empty one, so a resuming client
                // starts again at offset 0 in either case.
                return 0;
            }
            else
            {
                return new FileInfo(file).Length;
            }
        }

        /// <summary> 获取目录下的所有文件列表
        /// </summary>
        [WebMethod]
        public List<string> GetFilesList()
        {
            List<string> list = new List<string> { };
            // Only files directly in the upload folder are listed, as bare names without a
            // directory.
            string[] files = Directory.GetFiles(this.UploadPath);
            string file;

            for (int i = 0; i < files.Length; i++)
            {
                file = files[i];
                list.Add(Path.GetFileName(file));
            }

            return list;

        }

        /// <summary> 获取相对路径或者绝对路径的物理路径
        /// </summary>
        /// <param name="file">文件名（绝对路径或者相对路径）</param>
        private string GetPath(string file)
        {
            // A leading ".\" is resolved from the request's mapped directory, and each following
            // "..\" climbs one parent. For example, ".\..\a\b.txt" from C:\site\svc becomes
            // C:\site\a\b.txt. That result must still lie inside the upload folder, or
            // GetUploadFile rejects it.
            if (file.StartsWith(".\\"))
            {
                DirectoryInfo dirinfo = new DirectoryInfo(Server.MapPath(".\\"));
                file = file.Substring(2);
                while (file.StartsWith("..\\"))
                {
                    dirinfo = dirinfo.Parent;
                    file = file.Substring(3);
                }

                // DirectoryInfo.FullName of a non-root folder has no trailing separator, so one is
                // added before the remainder is joined.
                if (!file.StartsWith("\\"))
                {
                    file = "\\" + file;
                }

                return GetUploadFile(dirinfo.FullName + file);
            }
            else
            {
                return GetUploadFile(file);
            }
        }

        [WebMethod]
        public string CheckFileHash(string FileName)
        {
            string fileName = GetUploadFile(FileName);
            // Hashes the whole file. BitConverter.ToString renders the result as upper-case hex
            // pairs joined by hyphens, such as "0A-1B-...". A missing file throws
            // FileNotFoundException here, not a SoapException.
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] hash;
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096))
            {
                hash = md5.ComputeHash(stream);
            }
            return BitConverter.ToString(hash);
        }

        /// <summary> 获取上传目录下的文件物理路径，路径必须位于上传目录内
        /// </summary>
        /// <param name="FileName">文件名</param>
        private string GetUploadFile(string FileName)
        {
            // The root gets exactly one trailing separator, so a sibling folder such as "Server2"
            // cannot pass the prefix test. With UploadPath C:\app\Server, "a\b.bin" resolves
            // inside and passes, while "..\x.txt" resolves to C:\app\x.txt and is rejected. An
            // empty name resolves to the folder itself, which also fails because it lacks the
            // trailing separator.
            string root = Path.GetFullPath(UploadPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Path.Combine returns a rooted FileName unchanged, so an absolute name must itself
            // point inside the folder.
            string file = Path.GetFullPath(Path.Combine(UploadPath, FileName));
            if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                CustomSoapException("文件名无效", string.Format("文件名 {0} 无效", FileName));
            }
            return file;
        }

        /// <summary>
        /// Always throws, with "BufferedUpload" as the fault code name, so code placed after a call
        /// to it in the same branch does not run.
        /// </summary>
        public static void CustomSoapException(string exceptionName, string message)
        {
            throw new SoapException(exceptionName + ": " + message, new XmlQualifiedName("BufferedUpload"));
        }
    }
}
