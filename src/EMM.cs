/*
 * Holds a material archive in memory and indexes its materials from a table whose offset is stored
 * at 0x0C. A caller can copy one material's bytes out or replace another material's body. Initial
 * fills the address, length and name arrays from the current stream. tloadMat rebuilds the whole
 * buffer, patches the table entries that moved, and then calls Initial again so the arrays match
 * the new bytes.
 */
using System.Text;
using System.IO;

namespace Street_Fighter_MOD_TOOL
{
    class EMM
    {
        private MemoryStream EMMs;//源EMM缓存
        private int Base;//材质表地址
        private int MatNum;
        private int[] MatAddrs;//材质的绝对地址
        private int[] MatLenth;//材质长度
        private string[] MatName;

        public EMM(byte[] infile)
        {
            EMMs = new MemoryStream(infile);
            Initial();
        }

        private void Initial()//对EMM文件初始化
        {
            ASCIIEncoding Asc = new ASCIIEncoding();
            BinaryReader rd = new BinaryReader(EMMs);
            rd.BaseStream.Seek(0x0C, SeekOrigin.Begin);
            Base = rd.ReadInt32();

            rd.BaseStream.Seek(Base, SeekOrigin.Begin);
            MatNum = rd.ReadUInt16();
            rd.ReadUInt16();
            MatAddrs = new int[MatNum];
            MatLenth = new int[MatNum];
            MatName = new string[MatNum];
            for (int i = 0; i < MatNum; i++)
            {
                // Table entries are offsets from Base, so Base is added to make them absolute
                // positions in the buffer.
                MatAddrs[i] = rd.ReadInt32() + Base;
            }

            for (int i = 0; i < MatNum; i++)
            {
                rd.BaseStream.Seek(MatAddrs[i], SeekOrigin.Begin);
                MatName[i] = Asc.GetString(rd.ReadBytes(0x20)).Split('\0')[0];//材质名0x20
                rd.BaseStream.Seek(MatAddrs[i] + 0x40, SeekOrigin.Begin);
                // A material is a 0x44-byte head whose ushort at +0x40 counts its parameters,
                // followed by 0x28 bytes per parameter; 3 parameters give 0x44 + 0x78 = 0xBC
                // bytes.
                MatLenth[i] = 0x44 + 0x28 * rd.ReadUInt16();//每个参数0x28
            }
        }

        public string[] GetMats()
        {
            return MatName;
        }

        public byte[] tsaveMat(int IndexOfMAT)//复制材质
        {
            byte[] backbuff = new byte[MatLenth[IndexOfMAT]];
            EMMs.Seek(MatAddrs[IndexOfMAT], SeekOrigin.Begin);
            EMMs.Read(backbuff, 0, backbuff.Length);
            return backbuff;
        }

        public void tloadMat(int IndexOfMAT, byte[] inbuff)//载入材质的着色器和参数，保留原名称
        {
            byte[] old = EMMs.ToArray();
            int addr = MatAddrs[IndexOfMAT];
            int end = addr + MatLenth[IndexOfMAT];
            // This is the change in size; for example, replacing 0xBC bytes with 0xE4 gives +0x28,
            // which is how far each later material moves.
            int offset = inbuff.Length - MatLenth[IndexOfMAT];

            MemoryStream SaveMem = new MemoryStream();
            BinaryWriter wd = new BinaryWriter(SaveMem);
            // The old bytes up to and including the 0x20-byte name are kept, and inbuff's own name
            // is skipped, so the material keeps its name.
            wd.Write(old, 0, addr + 0x20);
            wd.Write(inbuff, 0x20, inbuff.Length - 0x20);
            wd.Write(old, end, old.Length - end);

            for (int i = 0; i < MatNum; i++)//后面的材质地址随之移动
            {
                // Only materials stored after the replaced one move; their table slot at Base + 4
                // + i*4 is rewritten as an offset from Base.
                if (MatAddrs[i] > addr)
                {
                    wd.Seek(Base + 4 + i * 4, SeekOrigin.Begin);
                    wd.Write(MatAddrs[i] + offset - Base);
                }
            }
            EMMs = SaveMem;
            Initial();
        }

        public byte[] SaveEMM()
        {
            return EMMs.ToArray();
        }
    }
}
