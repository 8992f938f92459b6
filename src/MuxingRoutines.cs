/*
 * Holds the ordered tool chains for a job, with an enumerator-style cursor that starts before the
 * first chain. MoveNext advances and reports whether a chain remains, Current returns that chain
 * or null outside the range, and Reset rewinds.
 */
using System;
using System.Collections.Generic;

namespace MetaFoxGui
{
    public class MuxingRoutines
    {
        private List<string[]> _methods = new List<string[]>();
        private int _curPosition = -1;

        public string[] this[int i]
        {
            // Unlike Current, the indexer throws for an out-of-range position.
            get { return _methods[i]; }
        }

        public MuxingRoutines(object[] methods)
        {
            foreach (var method in methods)
            {
                // Every element must be a string array, or the cast throws.
                _methods.Add((string[]) method);
            }
        }

        public MuxingRoutines(string[] mainMethod)
        {
            _methods.Insert(0, mainMethod);
        }

        public MuxingRoutines(string[] mainMethod,
                              string[] secondaryMethod)
        {
            _methods.Insert(0, mainMethod);
            _methods.Insert(1, secondaryMethod);
        }

        public MuxingRoutines(string[] mainMethod,
                              string[] secondaryMethod,
                              string[] thirdMethod)
        {
            _methods.Insert(0, mainMethod);
            _methods.Insert(1, secondaryMethod);
            _methods.Insert(2, thirdMethod);
        }


        public string[] Current
        {
            get
            {
                try
                {
                    // Before the first MoveNext the position is -1, which the list rejects with
                    // ArgumentOutOfRangeException, so null comes back.
                    return _methods[_curPosition];
                }
                catch (IndexOutOfRangeException)
                {
                }
                catch (ArgumentOutOfRangeException)
                {
                }

                return null;
            }
        }

        public bool MoveNext()
        {
            // Keeps counting past the end, so Current stays null until Reset.
            _curPosition++;
            return _curPosition < _methods.Count;
        }

        public void Reset()
        {
            _curPosition = -1;
        }
    }
}
