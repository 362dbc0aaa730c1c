/*
 * Lets a long operation report its title, messages, log lines and numeric progress, and be asked
 * to abort.
 */
using System;

namespace DBMapper
{
    public interface IProgress
    {
        void Start();
        bool Abort();
        void Stop(); 
        void Title(string title);
        void Message(string text);
        void Log(string text);
        void Range(int min, int max);
        void Progress(int value); 
    }
}
