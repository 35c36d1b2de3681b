/*
 * Command-line front end that opens one recognition session from the login argument, prints every
 * result it raises, and then blocks until the session's end event. It transcribes a file through
 * the asynchronous conversion, or records from the microphone between the start and stop calls.
 */
using System;
using System.Threading;
using iFlyDotNet;

// Example.exe <login> <file.wav|file.pcm> [out.txt]: transcribes the file.
// Example.exe <login> mic: recognises the microphone until Enter is pressed.
class Example
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Example.exe <login> <file.wav|file.pcm> [out.txt]\nExample.exe <login> mic");
            return 1;
        }
        iFlyISR isr;
        try { isr = new iFlyISR(args[0], "sub=iat,auf=audio/L16;rate=16000,rst=plain"); }
        catch (Exception e) { Console.WriteLine(e.Message); return 1; }
        var ended = new ManualResetEvent(false);
        isr.DataArrived += (s, e) => Console.WriteLine("Result: " + e.result);
        isr.ISREnd += (s, e) => ended.Set();
        if (args[1] == "mic")
        {
            isr.StartRecoding();
            Console.WriteLine("Recording; press Enter to stop.");
            Console.ReadLine();
            isr.StopRecoding();
        }
        else isr.Audio2TxtAsync(args[1], args.Length > 2 ? args[2] : null);
        // The ISREnd handler releases this wait, so Main returns only after the session ends, and
        // it would block for good if ISREnd never fired.
        ended.WaitOne();
        return 0;
    }
}
