/*
 * Writes text lines to the console, or to a file once a name is given, and can prefix lines with
 * timings. Start creates two stopwatches: one keeps the total time, and ElapsedWriteLine restarts
 * the other so it shows the time since the previous timed line. Until Start runs, ElapsedWriteLine
 * writes a plain line.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.IO;

namespace Library
{
    public class Log
    {
        public Log(bool startStopWatch = false)
        {
            if (startStopWatch)
            {
                Start();
            }
        }

        public Log(string fileName, bool startStopWatch = false)
        {
            this.FileName(fileName);
            if (startStopWatch)
            {
                Start();
            }
        }

        // 不確実状態になったオブジェクトの解放？を
        // 行ったかどうか
        private bool disposed = false;

        // Dispose メソッドの呼び出しの排他制御に使う
        private object thisForLock = new object();

        public void Dispose()
        {
            // The lock and flag make a repeated or concurrent call return without releasing the
            // writer twice.
            lock (this.thisForLock)
            {
                //解放しているか？
                if (this.disposed)
                {
                    //解放済み
                    return;
                }

                //Dispose メソッドの実装
                Dispose(true);

                //以後、ガベージコレクションによるファイナライズを抑止する
                GC.SuppressFinalize(this);

                //解放済み状態に移行
                this.disposed = true;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if(disposing && this.sw != null) { this.sw.Dispose(); }
        }

        private Stopwatch baseStopwatch;
        private Stopwatch lapStopwatch;

        private StreamWriter sw;

        public void FileName(string fileName)
        {
            // Append mode keeps earlier content, the parameterless UTF8Encoding writes no byte
            // order mark, and AutoFlush puts each line in the file as soon as it is written.
            this.sw = new StreamWriter(fileName, true, new UTF8Encoding()) { AutoFlush = true };
        }

        public void Start()
        {
            // Stopwatches are created only once, so calling Start after Stop resumes the existing
            // counts rather than starting again from zero.
            if(this.baseStopwatch == null)
            {
                this.baseStopwatch = new Stopwatch();
            }
            if (this.lapStopwatch == null)
            {
                this.lapStopwatch = new Stopwatch();
            }
            this.baseStopwatch.Start();
            this.lapStopwatch.Start();
        }

        public void Stop()
        {
            if(this.baseStopwatch != null)
            {
                this.baseStopwatch.Stop();
            }
            if (this.lapStopwatch != null)
            {
                this.lapStopwatch.Stop();
            }
        }

        /// <summary>
        /// Stopwatch.Reset also stops both timers, so times stay at zero until Start is called
        /// again.
        /// </summary>
        public void Reset()
        {
            if (this.baseStopwatch != null)
            {
                this.baseStopwatch.Reset();
            }
            if (this.lapStopwatch != null)
            {
                this.lapStopwatch.Reset();
            }
        }

        public void ElapsedWriteLine(string message="", params object[] param)
        {
            if(this.baseStopwatch == null || this.lapStopwatch == null)
            { WriteLine(message + "\n", param); return; }
            // The caller's format is applied first and the result is passed as an argument, so
            // braces in the finished message are not read as placeholders.
            message = string.Format(message, param);
            // With 1.5 s in total, 0.2 s since the last lap and the message "done", this writes
            // "<< 00:00:01.5000000 00:00:00.2000000 >> done", then the explicit newline and
            // WriteLine's own line break.
            WriteLine("<< {0} {1} >>{2}{3}\n",
                this.baseStopwatch.Elapsed.ToString(),
                this.lapStopwatch.Elapsed.ToString(),
                message != "" ? " " : "",
                message
            );
            // Only the lap timer restarts, so the total keeps running.
            this.lapStopwatch.Reset();
            this.lapStopwatch.Start();
        }

        public void WriteLine(string message = "", params object[] param)
        {
            if(sw == null)
            {
                Console.WriteLine(message, param);
                return;
            }
            this.sw.WriteLine(message, param);
        }

    }
}
