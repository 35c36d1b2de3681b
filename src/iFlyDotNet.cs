/*
 * Wraps the msc.dll speech recognizer so audio from a WAV/PCM file or the default microphone
 * becomes text. The constructor initializes the library and opens one session, whose id every
 * later call shares. Audio2Txt streams a file in chunks, then sends a final marker and polls for
 * the rest; the recording path instead feeds chunks from wis_DataAvailable until StopRecoding
 * sends the marker and polls. Each text chunk is raised through DataArrived, and both paths end
 * the session, finalize the library and raise ISREnd.
 */
using System;
using System.Text;
using NAudio;
using NAudio.Wave;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;


namespace iFlyDotNet
{
    /// <summary>
    /// The values are bit positions from 1 to 64; VALIDBITS is 0x7F, the sum of all seven
    /// (1+2+...+64 = 127).
    /// </summary>
    public enum AudioStatus//音频状态
    {
        ISR_AUDIO_SAMPLE_INIT = 0,
        ISR_AUDIO_SAMPLE_FIRST = 1,
        ISR_AUDIO_SAMPLE_CONTINUE = 2,
        ISR_AUDIO_SAMPLE_LAST = 4,
        ISR_AUDIO_SAMPLE_SUPPRESSED = 8,
        ISR_AUDIO_SAMPLE_LOST = 16,
        ISR_AUDIO_SAMPLE_NEW_CHUNK = 32,
        ISR_AUDIO_SAMPLE_END_CHUNK = 64,
        ISR_AUDIO_SAMPLE_VALIDBITS = 0x7F
    }

    /// <summary>
    /// Only four codes are named, so ToString("G") on any other return value prints the bare
    /// number, e.g. 10200 gives "10200".
    /// </summary>
    public enum ErrorCode//错误代码
    {
        MSP_SUCCESS = 0,
        MSP_ERROR_INVALID_PARA = 10106,
        MSP_ERROR_INVALID_HANDLE = 10108,
        MSP_ERROR_NOT_INIT = 10111
    }

    public enum EpStatus//端点检测状态
    {
        ISR_EP_NULL = -1
    }

    public enum RecogStatus//识别状态
    {
        ISR_REC_NULL = -1,
        ISR_REC_STATUS_SUCCESS = 0,
        ISR_REC_STATUS_SPEECH_COMPLETE = 5
    }

    public class iFlyISR
    {
        public string appid;
        public int rate;
        public string auf;
        /// <summary>
        /// Captures from device 0 as 16 kHz, 16-bit, mono PCM; with a function callback no window
        /// handle is needed, and each filled buffer arrives through DataAvailable.
        /// </summary>
        WaveIn wis = new WaveIn(WaveCallbackInfo.FunctionCallback()) { DeviceNumber = 0, WaveFormat = new WaveFormat(16000, 16, 1) };

        const int BUFFER_NUM = 20480;//缓冲大小
        const int waitTime = 1000;//1000毫秒
        /// <summary>
        /// Set once by the constructor and passed to every write, poll and end call, so one
        /// instance serves one session.
        /// </summary>
        string sess_id;
        
        /// <summary>
        /// 事件，数据返回的时候出发
        /// </summary>
        public event EventHandler<DataArrivedEventArgs> DataArrived;
        /// <summary>
        /// Carries one chunk of recognized text exactly as the library returned it, not the
        /// accumulated total.
        /// </summary>
        public class DataArrivedEventArgs : EventArgs
        {
            public string result;
            public DataArrivedEventArgs(string rs)
            {
                result = rs;
            }
        }
        /// <summary>
        /// 事件，转换完成的时候出发
        /// </summary>
        public event EventHandler ISREnd;

        public iFlyISR(string c1,string c2)//c1和c2是传进来的语音识别的参数
        {
            int ret = 0;
            
            wis.DataAvailable+=new EventHandler<WaveInEventArgs>(wis_DataAvailable);
            // Init has to succeed before a session can begin; a failure stops construction with
            // the named or numeric code.
            ret = ASRDll.QISRInit(c1);//语音识别的登录，参数c1
            if (ret != 0) throw new Exception("QISP初始化失败，错误代码:" + ((ErrorCode)ret).ToString("G"));

            IntPtr pss = ASRDll.QISRSessionBegin
                (String.Empty, c2, ref ret);//参数c2
            // The pointer is turned into the id string before ret is checked, so a failed begin
            // still reaches the throw below.
            sess_id = iFlyTTS.Ptr2Str(pss);

            if (ret != 0) throw new Exception("QISRSessionBegin失败，错误代码:" + ((ErrorCode)ret).ToString("G"));

        }

        private delegate void dltSpeek(string inFile, string outfile = null);
        /// <summary>
        /// 异步进行音频文件转换
        /// </summary>
        public void Audio2TxtAsync(string inFile, string outFile = null)
        {
            dltSpeek dlt = new dltSpeek(Audio2Txt);
            // The delegate result is never collected with EndInvoke; errors are printed inside
            // Audio2Txt and go no further.
            dlt.BeginInvoke(inFile, outFile, null, null);
        }

        /// <summary>
        /// The session and library are closed in the finally block on every outcome, and the
        /// constructor is the only place a session begins.
        /// </summary>
        public void Audio2Txt(string inFile, string outFile = null)//文件，和不是null时输出文件
        {
            int ret = 0;
            string rsTxt = "";
            FileStream fs = null;
            IntPtr data = IntPtr.Zero;
            try
            {
                   if (!File.Exists(inFile)) 
                        throw new Exception("文件" + inFile + "不存在！");
                   // Only the last three characters are compared, upper-cased, so "a.Wav" and
                   // "b.pcm" both pass; the audio format itself is never checked.
                   if (inFile.Substring(inFile.Length - 3, 3).ToUpper() != "WAV" &&
                        inFile.Substring(inFile.Length - 3, 3).ToUpper() != "PCM")  
                        throw new Exception("音频文件格式不对！"); 

                    fs = new FileStream(inFile, FileMode.Open, FileAccess.Read);//打开文件
                    if (inFile.Substring(inFile.Length - 3, 3).ToUpper() == "WAV") fs.Position = 44;//wav的文件头是44个字节，需要去除

                    byte[] bs = new byte[BUFFER_NUM];//缓冲大小
                    // One unmanaged buffer is reused for every chunk and also for the final marker
                    // write, then freed in finally.
                    data = Marshal.AllocHGlobal(BUFFER_NUM);
                    int buffLen=0;
                    // Every chunk, including the first, is flagged CONTINUE; only the closing
                    // write below uses LAST.
                    AudioStatus audio_stat = AudioStatus.ISR_AUDIO_SAMPLE_CONTINUE;
                    EpStatus ep_stat = EpStatus.ISR_EP_NULL;
                    RecogStatus srec_stat = RecogStatus.ISR_REC_NULL, rec_stat=RecogStatus.ISR_REC_NULL;

                    #region 写音频
                    // Each pass sends up to 20480 bytes, about 0.64 s of 16 kHz 16-bit mono audio;
                    // a 100,000-byte PCM file goes as four full chunks and one of 18,080 bytes.
                    while (fs.Position != fs.Length)
                    {
                        buffLen = fs.Read(bs, 0, BUFFER_NUM);
                        // The whole 20480-byte array is copied, but only buffLen bytes are
                        // declared to the library.
                        Marshal.Copy(bs, 0, data, bs.Length);//字节数组-->非托管地址
                        ret = ASRDll.QISRAudioWrite(sess_id, data, (uint)buffLen, audio_stat, ref ep_stat, ref srec_stat);
                        if (ret != 0)
                        {
                            throw new Exception("QISRAudioWrite err,errCode=" + ((ErrorCode)ret).ToString("G"));
                        }

                        // A partial result is fetched only when the write reports status 0; other
                        // statuses just move on to the next chunk.
                        if (srec_stat == RecogStatus.ISR_REC_STATUS_SUCCESS)//up success可以取得部分结果
                        {
                           
                            IntPtr src_result = ASRDll.QISRGetResult(sess_id, ref rec_stat, waitTime, ref ret);
                            if (src_result != IntPtr.Zero)
                            {
                                string rs = iFlyTTS.Ptr2Str(src_result);
                                // With Audio2TxtAsync DataArrived runs on a thread-pool thread,
                                // not the UI thread.
                                DataArrived?.Invoke(this, new DataArrivedEventArgs(rs));
                                // rsTxt keeps every chunk in arrival order and is what gets
                                // written to outFile at the end.
                                rsTxt += rs;
                                Console.WriteLine("返回部分结果！:" + rs);
                            }   
                        }
                        // The 500 ms pause between writes paces the upload, so a long file takes
                        // at least half a second per chunk.
                        System.Threading.Thread.Sleep(500);
                    }
                    fs.Close();
                    #endregion

                    #region 音频数据写入结束
                    audio_stat = AudioStatus.ISR_AUDIO_SAMPLE_LAST;
                    // The session is closed by one more write flagged ISR_AUDIO_SAMPLE_LAST; the
                    // length is 1, so one byte from the still-allocated buffer goes with it; the
                    // buffer is freed in the finally block.
                    ret = ASRDll.QISRAudioWrite(sess_id, data, 1, audio_stat,
                            ref ep_stat, ref srec_stat);

                    if (ret != 0) throw new Exception("QISRAudioWrite write last audio err,errCode=" + ((ErrorCode)ret).ToString("G"));

                    #endregion

                    #region 读取缓存区的数据
                    // Post-increment lets the loop run at most 31 times; with up to 1000 ms per
                    // wait plus 200 ms sleep that is roughly 37 s before giving up without
                    // SPEECH_COMPLETE.
                    int repeat = 0;
                    do
                    {
                        IntPtr src_result = ASRDll.QISRGetResult(sess_id, ref rec_stat,
                           waitTime, ref ret);
                        if (src_result != IntPtr.Zero)
                        {
                            string rs = iFlyTTS.Ptr2Str(src_result);
                            DataArrived?.Invoke(this, new DataArrivedEventArgs(rs));
                            rsTxt += rs;
                            Console.WriteLine("传完音频后返回结果！:" + rs);
                        }

                        // ret is checked after the result is handled, so a chunk returned
                        // alongside an error is still raised and kept before the throw.
                        if (ret != 0) throw new Exception("QISRGetResult err,errCode=" + ((ErrorCode)ret).ToString("G"));
                        System.Threading.Thread.Sleep(200);
                    } while (rec_stat != RecogStatus.ISR_REC_STATUS_SPEECH_COMPLETE && repeat++ < 30);
                    #endregion

                    #region 结果输出
                    if (outFile != null)
                    {
                        FileStream wf = new FileStream(outFile, FileMode.Create);
                        // Encoding.Default gives the system ANSI code page, and FileMode.Create
                        // overwrites any existing file.
                        wf.Write(Encoding.Default.GetBytes(rsTxt), 0, Encoding.Default.GetByteCount(rsTxt));
                        wf.Close();
                    }
                    #endregion

                 
            }
            catch (Exception e) { Console.WriteLine(e.Message); throw; }
            finally
            {
                if (fs != null) fs.Close();
                // On early failure data is still IntPtr.Zero, for which FreeHGlobal does nothing.
                Marshal.FreeHGlobal(data);
                #region 关闭Session
                ret = ASRDll.QISRSessionEnd(sess_id, string.Empty);
                ret = ASRDll.QISRFini();
                // ISREnd is raised even when the method is leaving by an exception.
                ISREnd?.Invoke(this, new EventArgs());
                #endregion

            }
        }


        /// <summary>
        /// Starts capture; from here each filled buffer goes to wis_DataAvailable, which writes it
        /// into the open session.
        /// </summary>
        public void StartRecoding()
        {
            wis.StartRecording();    //开启录音
        }
        //结束music2text
        public void StopRecoding()
        {
            // Capture stops first so no further chunk is written after the LAST marker.
            wis.StopRecording();///结束录音事件都要干的事情
            #region 音频数据写入结束
            AudioStatus audio_stat = AudioStatus.ISR_AUDIO_SAMPLE_LAST;
            EpStatus ep_stat = EpStatus.ISR_EP_NULL;
            RecogStatus srec_stat = RecogStatus.ISR_REC_NULL, rec_stat = RecogStatus.ISR_REC_NULL;
            int ret = 0;
            // Unlike Audio2Txt, the closing write carries no data at all.
            ret = ASRDll.QISRAudioWrite(sess_id, IntPtr.Zero, 0, audio_stat,//数据为0，缓冲大小为0。
                    ref ep_stat, ref srec_stat);
            if (ret != 0) throw new Exception("QISRAudioWrite write last audio err,errCode=" + ((ErrorCode)ret).ToString("G"));
            #endregion

            #region 读取缓存区的数据
            // Polls use a zero wait, so the 31-pass limit here lasts about 6.2 s of sleeps;
            // results are only raised as events and not collected.
            int repeat = 0;
            do
            {
                IntPtr src_result = ASRDll.QISRGetResult(sess_id, ref rec_stat,
                   0, ref ret);
                // Here ret is checked before the result, so a chunk returned with an error is
                // dropped by the throw.
                if (ret != 0) throw new Exception("QISRGetResult err,errCode=" + ((ErrorCode)ret).ToString("G"));
                if (src_result != IntPtr.Zero)
                     {
                         string rs = iFlyTTS.Ptr2Str(src_result);
                         DataArrived?.Invoke(this, new DataArrivedEventArgs(rs));
                         Console.WriteLine("传完音频后返回结果！-->" + rs);
                     }
                 System.Threading.Thread.Sleep(200);
               
            } while (rec_stat != RecogStatus.ISR_REC_STATUS_SPEECH_COMPLETE && repeat++ < 30);
            #endregion

            #region 关闭Session
            // Ends the session and finalizes the library, so a new instance is needed for another
            // recognition.
            ret = ASRDll.QISRSessionEnd(sess_id, string.Empty);
            ret = ASRDll.QISRFini();
            ISREnd?.Invoke(this, new EventArgs());
            #endregion
        }

        /// <summary>
        /// Runs once per captured buffer; BytesRecorded may be less than the buffer size, so only
        /// that many bytes are copied and written.
        /// </summary>
        private void wis_DataAvailable(object sender, WaveInEventArgs e)
        {
            //录音数据到达时的事件触发，音频数据e并不是非托管的指针地址，所以要把e复制到非托管内存
            Console.WriteLine("" + DateTime.Now + ":" + DateTime.Now.Millisecond);
            int ret = 0;
            // The allocation is freed as soon as QISRAudioWrite has taken the audio.
            IntPtr data = Marshal.AllocHGlobal(e.BytesRecorded);
            AudioStatus audio_stat = AudioStatus.ISR_AUDIO_SAMPLE_CONTINUE;
            EpStatus ep_stat = EpStatus.ISR_EP_NULL;
            RecogStatus srec_stat = RecogStatus.ISR_REC_NULL, rec_stat = RecogStatus.ISR_REC_NULL;
            Marshal.Copy(e.Buffer, 0, data, e.BytesRecorded);
            ret = ASRDll.QISRAudioWrite(sess_id, data, (uint)e.BytesRecorded, audio_stat,
                ref ep_stat, ref srec_stat);
            Marshal.FreeHGlobal(data);
            if (ret != 0) throw new Exception("QISRAudioWrite err,errCode=" + ((ErrorCode)ret).ToString("G"));
            // As in the file loop, a result is polled only on status 0, here with a zero wait so
            // the capture callback is not held up.
            if (srec_stat == RecogStatus.ISR_REC_STATUS_SUCCESS)
                {
                    IntPtr src_result = ASRDll.QISRGetResult(sess_id, ref rec_stat, 0, ref ret);
                    if (src_result != IntPtr.Zero)
                     {
                         string rs = iFlyTTS.Ptr2Str(src_result);
                         DataArrived?.Invoke(this, new DataArrivedEventArgs(rs));
                         Console.WriteLine("服务器返回部分结果！-->" + rs);
                     }
                }
        }
        /// <summary>
        /// P/Invoke bindings to msc.dll using stdcall; string arguments are marshalled with the
        /// default ANSI character set, and ids and results come back as raw pointers.
        /// </summary>
        private class ASRDll
        {
            [DllImport("msc.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int QISRInit(String configs);
            [DllImport("msc.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int QISRGrammarActivate(String sessionID,
                 String grammar, String type, int weight);
            [DllImport("msc.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern IntPtr QISRSessionBegin(String grammarList, String _params,
                 ref int errorCode);
            [DllImport("msc.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int QISRAudioWrite(String sessionID, IntPtr waveData,
                uint waveLen, AudioStatus audioStatus, ref EpStatus epStatus,
                ref RecogStatus recogStatus);
            [DllImport("msc.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern IntPtr QISRGetResult(String sessionID,
                ref RecogStatus rsltStatus, int waitTime, ref int errorCode);
            [DllImport("msc.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int QISRSessionEnd(String sessionID, String hints);
            [DllImport("msc.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int QISRGetParam(String sessionID,
                String paramName, String paramValue, ref uint valueLen);
            [DllImport("msc.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int QISRFini();
        }

    }
}
