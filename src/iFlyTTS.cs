/*
 * A stateless class whose one helper wraps ANSI pointer marshalling for strings the engine
 * returns.
 */
using System;
using System.Runtime.InteropServices;

namespace iFlyDotNet
{
    public class iFlyTTS
    {
        /// <summary>
        /// 引擎返回的char*转成字符串，按系统默认代码页解码；空指针返回null
        /// </summary>
        public static string Ptr2Str(IntPtr p)
        {
            return Marshal.PtrToStringAnsi(p);
        }
    }
}
