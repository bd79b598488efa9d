/*
 * Declares LogFileReader, which has only an empty parameterless constructor and no members.
 */
using NumSharp;

namespace WeltaDor
{
    public class LogFileReader
    {
        public LogFileReader()
        {

        }
    }
}
