/*
 * Loads a native library and hands out its exported functions as managed delegates. The
 * constructor keeps the module handle in hLib. Invoke looks up a named export through that handle
 * and wraps its address in a delegate of the requested type. UnLoad frees the module, after which
 * delegates already taken from Invoke point into unmapped code.
 */
using System;
using System.Runtime.InteropServices;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// MSDI.dll二次封装类
    /// </summary>
    public class DLLMsdi2
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibraryEx(string lpLibFileName, int hFile, int dwFlags);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr lib, string funcName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr lib);

        //动态链接库句柄
        private IntPtr hLib;

        //构造函数
        public DLLMsdi2(string DLLPath)
        {
            // 加载动态链接库，返回的句柄保存在 IntPtr 中
            hLib = LoadLibraryEx(System.IO.Path.Combine(System.AppDomain.CurrentDomain.SetupInformation.PrivateBinPath, DLLPath), 0, 8);
            
        }
        //卸载动态链接库
        public void UnLoad()
        {
            // Windows reference-counts loaded modules, so the library is unmapped only once every
            // load of it has been freed.
            FreeLibrary(hLib);
        }
        // 取得C++ Dll中的函数的地址，返回一个委托类型
        public Delegate Invoke(string APIName, Type t)
        {
            // GetProcAddress yields a zero pointer when the export is missing, and
            // GetDelegateForFunctionPointer throws on a zero pointer.
            IntPtr api = GetProcAddress(hLib, APIName); //参数: (链接库指针，C++内部映射的函数名) 
            //为保证函数指针的可操作性，我们使用 marshal. GetDelegateForFunctionPointer 方法将函数地址转换成可以调用的委托。
            return System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(api, t);
        }
    }
}
