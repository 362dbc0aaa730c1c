/*
 * No-op IProgress for callers that want no reporting. Every method does nothing, and Abort always
 * returns false, so it never requests an abort.
 */
using System;

namespace DBMapper
{
    public class EmptyProgress : IProgress
    {
        public void Start()
        {
        }

        public bool Abort()
        {
            return false;
        }

        public void Stop()
        {
        }

        public void Title(string title)
        {
        }
        
        public void Message(string text)
        {
        }
        
        public void Range(int min, int max)
        {
        }
        
        public void Progress(int value)
        {
            
        }

        public void Log(string text)
        {
           
        }


    }
}
