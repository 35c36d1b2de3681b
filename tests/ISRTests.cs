/*
 * These xUnit tests run iFlyISR on sample recordings from a fixed directory. Each test collects
 * results into a locked list and signals an event on ISREnd. They cover blocking and asynchronous
 * file conversion, recording, and files that fail. Parallel runs are disabled, so tests never use
 * the fixed temp paths or the environment variable at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using iFlyDotNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ISRTests
{
    const string Login = "appid=test";
    const string Params = "sub=iat,auf=audio/L16;rate=16000,rst=plain";
    const string Data = "/usr/share/pocketsphinx/test/data/";

    // Raw 16 kHz 16-bit mono PCM, saved under a name Audio2Txt takes.
    static string Pcm()
    {
        string pcm = Path.Combine(Path.GetTempPath(), "goforward.pcm");
        // Overwriting is allowed, so reruns reuse one path. The .raw original itself is rejected
        // by Audio2Txt, as the last theory checks.
        File.Copy(Data + "goforward.raw", pcm, true);
        return pcm;
    }

    // Subscribes to both events, as a caller does before converting.
    static iFlyISR Open(List<string> results, ManualResetEvent ended)
    {
        var isr = new iFlyISR(Login, Params);
        // The lock keeps additions serialised if handlers run on more than one thread.
        isr.DataArrived += (s, e) => { lock (results) results.Add(e.result); };
        isr.ISREnd += (s, e) => ended.Set();
        return isr;
    }

    [Fact]
    public void SessionIsRefusedWithoutAppid()
    {
        var e = Assert.Throws<Exception>(() => new iFlyISR("", Params));
        Assert.Contains("MSP_ERROR_INVALID_PARA", e.Message);
    }

    [Theory]
    [InlineData("pcm", "forward")]
    [InlineData(Data + "librivox/sense_and_sensibility_01_austen_64kb-0880.wav", "young man")]
    public void Audio2TxtRaisesResultsAndWritesThem(string file, string word)
    {
        // The "pcm" marker becomes the copied file here, because an InlineData argument must be a
        // constant and cannot call Pcm().
        if (file == "pcm") file = Pcm();
        var results = new List<string>();
        var ended = new ManualResetEvent(false);
        string outFile = Path.GetTempFileName();
        Open(results, ended).Audio2Txt(file, outFile);
        // A zero timeout only checks without waiting, so the blocking conversion must raise ISREnd
        // before it returns.
        Assert.True(ended.WaitOne(0));
        // Results are joined before the search, so a word split across several events still
        // matches.
        Assert.Contains(word, string.Concat(results));
        Assert.Contains(word, File.ReadAllText(outFile));
    }

    [Fact]
    public void Audio2TxtAsyncReturnsBeforeTheEnd()
    {
        var results = new List<string>();
        var ended = new ManualResetEvent(false);
        Open(results, ended).Audio2TxtAsync(Pcm());
        // This is checked right after the call returns. The end must not have fired yet, and then
        // it must fire within 30 seconds.
        Assert.False(ended.WaitOne(0));
        Assert.True(ended.WaitOne(30000));
        Assert.Contains("forward", string.Concat(results));
    }

    // The microphone stand-in hears the recording that WAVEIN_FILE names (2.8 s), then silence;
    // the words come soon after they are spoken, with no recorded block held up.
    [Fact]
    public void RecordingBringsTheWordsAndEnds()
    {
        Environment.SetEnvironmentVariable("WAVEIN_FILE", Data + "goforward.raw");
        var results = new List<string>();
        var ended = new ManualResetEvent(false);
        var heard = new ManualResetEvent(false);
        var isr = Open(results, ended);
        // This extra handler runs alongside the one Open added, so results are still collected
        // while it watches for the word.
        isr.DataArrived += (s, e) => { if (e.result.Contains("forward")) heard.Set(); };
        isr.StartRecoding();
        // Eight seconds covers the 2.8-second recording plus the time recognition takes.
        Assert.True(heard.WaitOne(8000));
        isr.StopRecoding();
        Assert.True(ended.WaitOne(0));
    }

    [Theory]
    [InlineData("/nonexistent/audio.wav")]
    [InlineData(Data + "goforward.raw")]
    public void UnusableFileFailsWithoutOutput(string file)
    {
        var results = new List<string>();
        var ended = new ManualResetEvent(false);
        string outFile = Path.Combine(Path.GetTempPath(), "unusable.txt");
        // The file is deleted first, so the final check shows this run's outcome and not a
        // leftover from an earlier one.
        File.Delete(outFile);
        var isr = Open(results, ended);
        Assert.Throws<Exception>(() => isr.Audio2Txt(file, outFile));
        // Even a failed conversion raises ISREnd before the exception reaches the caller, and it
        // leaves no results and no output file.
        Assert.True(ended.WaitOne(0));
        Assert.Empty(results);
        Assert.False(File.Exists(outFile));
    }
}
