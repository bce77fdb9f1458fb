/*
 * Command-line entry point. It checks the argument count for the chosen command, opens the file
 * named by the second argument as an EMZ, and then lists its contents, exports or imports a
 * texture, exports or imports an OBJ, or swaps two materials. Commands that change the file write
 * the result with SaveEMZ to the output path argument. List walks the top-level children and
 * prints the entries of EMB, EMM and EMO children indented by two spaces.
 */
using System;

namespace Street_Fighter_MOD_TOOL
{
    class Program
    {
        static string[] Usage =
        {
            "ModTool list FILE",
            "ModTool savedds FILE EMB DDS OUT.dds",
            "ModTool loaddds FILE EMB DDS IN.dds OUTFILE",
            "ModTool saveobj FILE EMO EMG OUT.obj [flip]",
            "ModTool loadobj FILE EMO EMG IN.obj OUTFILE [flip]",
            "ModTool swapmat FILE EMM MAT1 MAT2 OUTFILE",
        };

        public static int Main(string[] args)
        {
            string cmd = args.Length > 0 ? args[0] : "";
            int need;//命令所需参数个数
            switch (cmd)
            {
                // Each count includes the command word itself; list needs the command and FILE, so
                // 2.
                case "list": need = 2; break;
                case "savedds":
                case "saveobj": need = 5; break;
                case "loaddds":
                case "loadobj":
                case "swapmat": need = 6; break;
                // An unknown or missing command can never meet this count, so it always prints the
                // six usage lines and returns 1.
                default: need = int.MaxValue; break;
            }
            if (args.Length < need)
            {
                foreach (string line in Usage)
                {
                    Console.Error.WriteLine(line);
                }
                return 1;
            }

            EMZ Emz = new EMZ(args[1]);
            switch (cmd)
            {
                case "list":
                    List(Emz);
                    break;
                case "savedds":
                    // The command line gives the outer index first, but the EMZ methods take the
                    // inner index first, so "savedds FILE 2 0 out.dds" saves texture 0 of child 2.
                    Emz.SaveDDS(int.Parse(args[3]), int.Parse(args[2]), args[4]);
                    break;
                case "loaddds":
                    Emz.LoadDDS(int.Parse(args[3]), int.Parse(args[2]), args[4]);
                    Emz.SaveEMZ(args[5]);
                    break;
                case "saveobj":
                    Emz.SaveOBJ(int.Parse(args[3]), int.Parse(args[2]), args[4], args.Length > 5 && args[5] == "flip");
                    break;
                case "loadobj":
                    // Here args[5] is the output path, so the optional flip word sits one place
                    // later than it does for saveobj.
                    Emz.LoadOBJ(int.Parse(args[3]), int.Parse(args[2]), args[4], args.Length > 6 && args[6] == "flip");
                    Emz.SaveEMZ(args[5]);
                    break;
                case "swapmat"://两个材质经两个缓存互换
                    int emm = int.Parse(args[2]), mat1 = int.Parse(args[3]), mat2 = int.Parse(args[4]);
                    // Both materials are saved before either is loaded, so the second load still
                    // receives bytes from the untouched original.
                    Emz.tSaveMat1(mat1, emm);
                    Emz.tSaveMat2(mat2, emm);
                    Emz.tLoadMat1(mat2, emm);
                    Emz.tLoadMat2(mat1, emm);
                    Emz.SaveEMZ(args[5]);
                    break;
            }
            return 0;
        }

        static string TypeName(int type)
        {
            switch (type)
            {
                case EMB.tEMB: return "EMB";
                case EMB.tEMM: return "EMM";
                case EMB.tEMO: return "EMO";
                case EMB.tDDS: return "DDS";
                default: return "Other";
            }
        }

        static void List(EMZ Emz)
        {
            string[] names = Emz.GetChildrenNames();
            int[] types = Emz.GetChildrenTypes();
            for (int i = 0; i < names.Length; i++)
            {
                Console.WriteLine("{0} {1} {2}", i, TypeName(types[i]), names[i]);
                if (types[i] == EMB.tEMB)//EMB的子文件，贴图附带尺寸
                {
                    string[] subNames = Emz.BackNameOfEMB(i);
                    int[] subTypes = Emz.BackTypeOfEMB(i);
                    for (int j = 0; j < subNames.Length; j++)
                    {
                        string line = string.Format("  {0} {1} {2}", j, TypeName(subTypes[j]), subNames[j]);
                        if (subTypes[j] == EMB.tDDS)
                        {
                            byte[] dds = Emz.GetDDSBuff(j, i);
                            // The DDS header stores height at offset 12 and width at 16, so this
                            // prints width x height, for example 64x32.
                            line += string.Format(" {0}x{1}", BitConverter.ToInt32(dds, 16), BitConverter.ToInt32(dds, 12));
                        }
                        Console.WriteLine(line);
                    }
                }
                else if (types[i] == EMB.tEMM || types[i] == EMB.tEMO)//EMM的材质，EMO的部件
                {
                    string[] subNames = types[i] == EMB.tEMM ? Emz.BackNameOfEMM(i) : Emz.BackNameOfEMO(i);
                    for (int j = 0; j < subNames.Length; j++)
                    {
                        Console.WriteLine("  {0} {1}", j, subNames[j]);
                    }
                }
            }
        }
    }
}
