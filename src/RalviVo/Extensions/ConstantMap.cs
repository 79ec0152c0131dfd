/*
 * Maps a fixed set of integer keys to negative integers and returns -1 for any key not listed.
 */
using System.IO.Compression;
namespace RalviVo.Extensions
{
    internal sealed class ConstantMap
    {

        internal static int Get(int key)
        {
            int result;
            // For example, Get(49) returns -28 and Get(61) returns -3, while Get(50) matches no
            // case and falls through to -1.
            switch (key)
            {
                case 49:
                    result = -28;
                    break;
                case 46:
                    result = -5;
                    break;
                case 57:
                    result = -2;
                    break;
                case 54:
                    result = -25;
                    break;
                case 53:
                    result = -15;
                    break;
                case 61:
                    result = -3;
                    break;
                case 56:
                    result = -11;
                    break;
                case 58:
                    result = -14;
                    break;
                case 55:
                    result = -13;
                    break;
                case 52:
                    result = -16;
                    break;
                default:
                    result = -1;
                    break;
            }
            return result;
        }
    }
}
