/*
 * Runs the update check on the local UpdateList.xml named in args[0], then, if an updater
 * directory is given, both rename steps, printing each return code and error message.
 */
using System;

namespace CheckForUpdateExample
{
    class Program
    {
        //args[0]：本地的UpdateList.xml  args[1]：自动更新程序所在的目录（可选）
        static void Main(string[] args)
        {
            CheckForUpdate.CheckForUpdate check = new CheckForUpdate.CheckForUpdate();

            // args[0] is required, so running with no arguments throws before any check.
            int ret = check.DownUpdateList(args[0]);
            Console.WriteLine("DownUpdateList: " + ret + " " + check.errormessage);

            if (args.Length > 1)
            {
                ret = check.AutoRename(args[1]);
                Console.WriteLine("AutoRename: " + ret + " " + check.errormessage);

                ret = check.EXPRAutoRename(args[1]);
                Console.WriteLine("EXPRAutoRename: " + ret + " " + check.errormessage);
            }
        }
    }
}
