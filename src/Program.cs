/*
 * Entry point that reads the setup action from the command line: args[0] is a numeric type,
 * args[1] a version, and the remaining args form the install path. Any exception is swallowed.
 */
using System.Linq;

namespace Octopus.Setup
{
    public class Program
    {
        public static void Main(string[] args)
        {
            try
            {
                if (args != null && args.Length > 0)
                {
                    int type = 1;
                    if (int.TryParse(args[0], out type))
                    {
                        // A path containing spaces arrives split across arguments, so it is
                        // rejoined here. For example, "1 7.2.10 C:\Program Files\App" gives type
                        // 1, version "7.2.10" and the path "C:\Program Files\App".
                        string[] pathParts = args.Skip(2).ToArray();
                        //更改文件关联  
                        if (type == 1)
                        {
                            InstallerInfo.SetFileExtend(string.Join(" ", pathParts));
                        }
                        // Reporting runs for any numeric type once a version is present. A
                        // non-numeric args[0] makes the program do nothing.
                        if (args.Length > 1)
                        {
                            //报告安装和卸载的信息
                            InstallerInfo.Report(type, args[1], string.Join(" ", pathParts));
                        }
                    }
                }
            }
            catch { }
        }
    }
}
