/*
 * Small static helpers: one turns four bytes into a float, and one tests whether a directory can
 * be written to.
 */
using System;
using System.Linq;

namespace VirtualPanel_II
{
    static class clsHandy
    {
        public static double BAToSingle(Byte[] bytes, int index)
        {
            // Reads the bytes in host order, so callers must have arranged them already, as the
            // transports do.
            return (BitConverter.ToSingle(bytes, index));
        }

        public static bool CheckPathWriteAccess(String thePath)
        {
            bool bWriteSuccess = false;
            System.IO.DirectoryInfo testDirInfo = new System.IO.DirectoryInfo(thePath);
            if (testDirInfo.Exists)
            {
                try
                {
                    // Creates, writes and deletes test.mps in the directory. An existing file of
                    // that name is overwritten and then removed, and any exception yields false.
                    String strTestFile = String.Concat(thePath, "\\test.mps");
                    using (System.IO.StreamWriter tester = new System.IO.StreamWriter(strTestFile))
                    {
                        tester.WriteLine("Over the rugged rock, a ragged rascal ran.");
                    }

                    System.IO.File.Delete(strTestFile);
                    bWriteSuccess = true;
                }
                catch (Exception ex)
                {

                }
            }
            return (bWriteSuccess);
        }
    }
}
