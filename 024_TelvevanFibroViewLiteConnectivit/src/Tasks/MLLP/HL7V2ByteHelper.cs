/*
 * Static byte helpers: one finds the first occurrence of a byte pattern in a buffer, and one
 * copies a sub-range of a buffer into a new array.
 */
namespace Telvevan.FibroViewLite.Connectivity.Tasks.MLLP
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    internal class HL7V2ByteHelper
    {
        //({0X0B}byte“EB”){0X0D}           寻找“EB”的偏移
        public static Boolean SearchBytes(IList<byte> bufferSource, byte[] bufferSearch, out Int32 offset)
        {
            offset = -1;

            //Source中123,
            //Search中123,456, 
            //计算机先取123和Source中的“123”比较，如果相等，则取456和接着的2个字节比较，如果相等，则说明存在字符串，否则就不存在字符串
            for (int i = 0; i < bufferSource.Count; i++)
            {
                if (bufferSource[i] == bufferSearch[0])
                {
                    Int32 oFf = i;

                    for (int j = 0; j < bufferSearch.Length; j++)
                    {
                        if (oFf < bufferSource.Count)
                        {
                            if (bufferSource[oFf++] != bufferSearch[j])
                                break;
                        }
                        else
                        {
                            break;
                        }
                        if (j == bufferSearch.Length - 1)
                        {
                            offset = i;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// start + count must stay within bufferSource or the indexing throws; a count of 0 yields
        /// an empty array.
        /// </summary>
        public static byte[] CopyBytes(IList<byte> bufferSource, Int32 start, Int32 count)
        {
            //复制字节数组
            byte[] lpbyData = new byte[count];
            for (Int32 i = 0; i < count; i++)
                lpbyData[i] = bufferSource[start + i];
            return lpbyData;
        }
    }
}
