using System.IO;

namespace Normetro.Frame.Common
{
    public static partial class Func
    {
        /// <summary>The WeCom token (type 1 contacts, 2 customer contact) that the company's server issues for it.</summary>
        public static string GetQyToken(HttpProvider p, string ccode, int type) => p.Post("GetQyToken", ccode, type, null).scale;

        public static void FileDelete(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
