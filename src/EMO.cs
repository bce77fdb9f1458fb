/*
 * Reads a model archive whose part table offset is stored at 0x0C. It flattens every non-empty EMG
 * slot of every part into one list of absolute addresses, with the part's name beside each
 * address. For OBJ export or import it hands the bytes from a chosen EMG to the end of the file to
 * EMGs. Initial runs once from the constructor; LoadObj writes the returned bytes back at the same
 * position, so the part table itself is not rewritten.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Street_Fighter_MOD_TOOL
{
    class EMO
    {
        private MemoryStream EMOs;//源EMO缓存
        private int[] EMGAddrs;//每个EMG的绝对地址
        private string[] EMGName;//每个EMG所属部件的名称

        public EMO(byte[] infile)
        {
            // The stream wraps the given array and is writable but cannot grow, so a LoadObj
            // result that runs past the end makes the write throw NotSupportedException.
            EMOs = new MemoryStream(infile, true);
            Initial();
        }

        private void Initial()//对EMO文件初始化
        {
            ASCIIEncoding Asc = new ASCIIEncoding();
            BinaryReader rd = new BinaryReader(EMOs);
            rd.BaseStream.Seek(0x0C, SeekOrigin.Begin);
            int head = rd.ReadInt32();//部件头地址

            rd.BaseStream.Seek(head, SeekOrigin.Begin);
            int GroupNum = rd.ReadUInt16();//部件数量
            rd.ReadUInt16();//材质数量
            // The name table offset and each part offset are relative to the part header.
            int NameAddr = rd.ReadInt32() + head;//名称表地址
            int[] GroupAddrs = new int[GroupNum];
            for (int i = 0; i < GroupNum; i++)
            {
                GroupAddrs[i] = rd.ReadInt32() + head;
            }

            List<int> addrs = new List<int>();
            List<string> names = new List<string>();
            for (int i = 0; i < GroupNum; i++)
            {
                //部件名称
                rd.BaseStream.Seek(NameAddr + i * 4, SeekOrigin.Begin);
                // Each name slot holds an offset from head to a zero-terminated ASCII string.
                rd.BaseStream.Seek(rd.ReadInt32() + head, SeekOrigin.Begin);
                List<byte> temp = new List<byte>();
                byte b = rd.ReadByte();
                while (b != 0x00)
                {
                    temp.Add(b);
                    b = rd.ReadByte();
                }
                string name = Asc.GetString(temp.ToArray());

                //部件内的EMG，地址从部件头算起，0为空
                rd.BaseStream.Seek(GroupAddrs[i], SeekOrigin.Begin);
                int EMGNum = rd.ReadUInt16();
                rd.ReadUInt16();
                for (int j = 0; j < EMGNum; j++)
                {
                    int x = rd.ReadInt32();
                    if (x != 0)
                    {
                        // An EMG's list index is its position among non-empty slots across all
                        // parts in order, so a part with two EMGs adds two entries with the same
                        // name.
                        addrs.Add(GroupAddrs[i] + x);
                        names.Add(name);
                    }
                }
            }
            EMGAddrs = addrs.ToArray();
            EMGName = names.ToArray();
        }

        public string[] getNames()
        {
            return EMGName;
        }

        private byte[] BackEMG(int IndexOfEMG)//EMG开始到文件末尾，顶点数据在EMG之后
        {
            byte[] backbuff = new byte[EMOs.Length - EMGAddrs[IndexOfEMG]];
            EMOs.Seek(EMGAddrs[IndexOfEMG], SeekOrigin.Begin);
            EMOs.Read(backbuff, 0, backbuff.Length);
            return backbuff;
        }

        public void OutObj(int IndexOfEMG, string fname, bool Filp)//输出OBJ
        {
            new EMGs(BackEMG(IndexOfEMG)).SaveObj(fname, Filp);
        }

        public void LoadObj(int IndexOfEMG, string fname, bool Filp)//载入OBJ，写回原位置
        {
            byte[] temp = new EMGs(BackEMG(IndexOfEMG)).LoadObj(fname, Filp);
            EMOs.Seek(EMGAddrs[IndexOfEMG], SeekOrigin.Begin);
            EMOs.Write(temp, 0, temp.Length);
        }

        public byte[] SaveFile()
        {
            return EMOs.ToArray();
        }
    }
}
