using System;
using System.Text;
using System.Runtime.InteropServices;

namespace iFlyDotNet
{
    public class iFlyTTS
    {
        /// <summary>
        /// 引擎返回的char*转成字符串，按Encoding.Default解码；空指针返回null
        /// </summary>
        public static string Ptr2Str(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0) len++;
            byte[] bs = new byte[len];
            Marshal.Copy(p, bs, 0, len);
            return Encoding.Default.GetString(bs);
        }
    }
}
