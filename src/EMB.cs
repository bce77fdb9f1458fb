/*
 * Parses an EMB container from a byte array into separate child streams, lengths, types and
 * optional names, lets callers read or replace single children, and rebuilds the container bytes.
 * Nested children are edited by parsing them into a fresh EMB, EMO or EMM object, changing that
 * object, serializing it and storing the result back with LoadChild. An edit reaches the outer
 * bytes only when SaveEMB is called afterwards. SaveEMB first recomputes child and name offsets
 * from the current lengths, then writes the header, the tables, the padded child data and the
 * names in that order.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Street_Fighter_MOD_TOOL
{
    class EMB
    {
        private EMO Emo;
        private EMB Emb;
        private EMM Emm;
        private MemoryStream EMBs;//源EMB缓存
        /// <summary>
        /// Type codes stored in ChildrenType; a child whose first four bytes match none of the
        /// known signatures gets tOTH.
        /// </summary>
        public const int tEMB = 0x00;
        public const int tEMM = 0x01;
        public const int tEMO = 0x02;
        public const int tDDS = 0x03;
        const int tEMG = 0x04;
        const int tMAT = 0x05;
        const int tOTH = 0x4D;

        //文件头
        private byte[] head; 
        
        //子文件
        private MemoryStream[] Children;

        //子文件属性
        private int[] ChildrenType;
        /// <summary>
        /// Per-child offset as stored in the table. It is relative to the child's own 8-byte table
        /// entry, so child i starts at ChildrenAddrs[i] + 0x20 + i * 8.
        /// </summary>
        private int[] ChildrenAddrs;
        private int[] ChildrenNameAddrs;
        private int[] ChildrenLenth;
        private int ChildrenNum;
        private int[] IndexOfChildType;
        private string[] ChildrenName;
        /// <summary>
        /// Set when the header Int32 at 0x1C is nonzero. A table of absolute name offsets then
        /// follows the address table, and the names sit after the last child.
        /// </summary>
        private bool haveName;



        public EMB(byte[] infile)
        {
            EMBs = new MemoryStream(infile);
            Initial();
        }

        private void Initial()//对EMB文件初始化
        {
            ASCIIEncoding Asc = new ASCIIEncoding();
            BinaryReader rd = new BinaryReader(EMBs);
            head = new byte[0x20];
            head = rd.ReadBytes(0x20);//获取文件头0x20 bytes

            rd.BaseStream.Seek(0x0C, SeekOrigin.Begin);//跳转到子文件数量处
            ChildrenNum = rd.ReadInt32();


            //初始化子文件信息
            ChildrenType = new int[ChildrenNum];
            ChildrenAddrs = new int[ChildrenNum];
            ChildrenNameAddrs = new int[ChildrenNum];
            ChildrenLenth = new int[ChildrenNum];
            IndexOfChildType = new int[ChildrenNum];
            ChildrenName = new string[ChildrenNum];
            Children = new MemoryStream[ChildrenNum];

            // After this read the stream sits at 0x20, where the address/length pairs begin, so
            // the loop below needs no further seek.
            rd.BaseStream.Seek(0x1C, SeekOrigin.Begin);//转移到是否有子文件名指针
            if (rd.ReadInt32() == 0)
                haveName = false;
            else
                haveName = true;

            for (int i = 0; i < ChildrenNum; i++)//读出子文件的地址，和长度
            {
                ChildrenAddrs[i] = rd.ReadInt32();//绝对地址
                ChildrenLenth[i] = rd.ReadInt32();//长度
            }

            if (haveName)
            {
                for (int j = 0; j < ChildrenNum; j++)//读出子文件名的地址
                {
                    ChildrenNameAddrs[j] = rd.ReadInt32();
                }
                //截取子文件名
                for (int i = 0; i < ChildrenNum; i++)
                {
                    rd.BaseStream.Seek(ChildrenNameAddrs[i], SeekOrigin.Begin);
                    List<byte> temp = new List<byte>();
                    byte b = rd.ReadByte();
                    while (b != 0x00)
                    {
                        temp.Add(b);
                        b = rd.ReadByte();
                    }
                    ChildrenName[i] = Asc.GetString(temp.ToArray());
                }
            }

            for (int i = 0; i < ChildrenNum; i++)//截取子文件
            {
                // Example: with ChildrenAddrs[1] = 0xC8, child 1 begins at 0xC8 + 0x20 + 8 = 0xF0.
                rd.BaseStream.Seek(ChildrenAddrs[i] + 0x20 + i * 0x08, SeekOrigin.Begin);
                byte[] temp = new byte[ChildrenLenth[i]];
                temp = rd.ReadBytes(ChildrenLenth[i]);
                Children[i] = new MemoryStream(temp, true);

                // Seeks back to the child start to read its first four bytes as a little-endian
                // Int32 signature. Without a name table, the signature also supplies the display
                // name.
                rd.BaseStream.Seek(ChildrenAddrs[i] + 0x20 + i * 0x08, SeekOrigin.Begin);
                int x = rd.ReadInt32();
                switch (x)
                {
                    case 0x424D4523:
                        ChildrenType[i] = tEMB;
                        if (haveName == false) ChildrenName[i] = "EMB"; break;
                    case 0x4F4D4523:
                        ChildrenType[i] = tEMO;
                        if (haveName == false) ChildrenName[i] = "EMO"; break;
                    case 0x4D4D4523:
                        ChildrenType[i] = tEMM;
                        if (haveName == false) ChildrenName[i] = "EMM"; break;
                    case 0x20534444:
                        ChildrenType[i] = tDDS;
                        if (haveName == false) ChildrenName[i] = "DDS"; break;
                    default:
                        ChildrenType[i] = tOTH;
                        if (haveName == false) ChildrenName[i] = "Other";
                        break;
                }
            }
        }//初始化完毕
 
        //输出EMB文件缓存
        public byte[] SaveEMB()
        {
            // Offsets must be recomputed first because LoadChild may have changed lengths.
            // ChildrenAddrs[0] is never changed, so the first child keeps its position.
            UpdataAddrs();
            MemoryStream SaveMem = new MemoryStream();//创建缓存
            BinaryWriter wd = new BinaryWriter(SaveMem);//创建写入接口
            wd.Write(head);

            for (int i = 0; i < ChildrenNum; i++)
            {
                wd.Write(ChildrenAddrs[i]);//写入子文件绝对地址
                wd.Write(ChildrenLenth[i]);//写入子文件长度
            }
            if (haveName)//存在名字，写入子文件名称绝对地址
            {
                for (int i = 0; i < ChildrenNum; i++)
                {
                    wd.Write(ChildrenNameAddrs[i]);
                }
            }


            // Zero padding up to the first child's absolute start, which is ChildrenAddrs[0] +
            // 0x20 for table entry 0.
            while (wd.BaseStream.Position < ChildrenAddrs[0] + 32)
            {
                wd.Write((byte)0);
            }//空格,使得子文件数据正确对齐


            for (int i = 0; i < ChildrenNum; i++)//写入子文件
            {
                // Each child is zero-padded to a multiple of 16 bytes, matching the step
                // UpdataAddrs assumes; for example, length 100 gives (99 / 16 + 1) * 16 = 112.
                byte[] temp = new byte[((ChildrenLenth[i] - 1) / 16 + 1) * 16];
                Children[i].Seek(0, SeekOrigin.Begin);
                Children[i].Read(temp, 0, ChildrenLenth[i]);
                wd.Write(temp);
            }
            if (haveName)//存在子文件名，输出所有子文件名
            {
                for (int i = 0; i < ChildrenNum; i++)
                {
                    // Length + 1 leaves the last byte zero, which is the terminator Initial stops
                    // at.
                    byte[] temp1 = new byte[ChildrenName[i].Length + 1];
                    for (int j = 0; j < ChildrenName[i].Length; j++)
                    {
                        temp1[j] = System.Text.Encoding.ASCII.GetBytes(ChildrenName[i])[j];
                    }
                    wd.Write(temp1);
                }
            }

            byte[] backbuff = new byte[SaveMem.Length];
            SaveMem.Seek(0, SeekOrigin.Begin);
            SaveMem.Read(backbuff, 0, (int)SaveMem.Length);
            return backbuff;
        }

        /// <summary>
        /// Returns the internal array itself rather than a copy, so callers see later changes to
        /// names.
        /// </summary>
        public string[] GetChildrenNames()
        {
            return ChildrenName;
        }

        public int[] GetChildrenTypes()
        {
            return ChildrenType;
        }
        //--------------------get--------------------------

        public string[] BackNameOfEMB(int IndexOfChild)//选择子文件也为EMB的返回文件名数组
        {
            // Parses the child's bytes as a separate EMB; that object stays in the Emb field until
            // the next nested call replaces it.
            Emb = new EMB(BackChild(IndexOfChild));
            return Emb.GetChildrenNames();
        }

        public int[] BackTypeOfEMB(int IndexOfChild)//选择子文件也为EMB的返回文件类型数组
        {
            Emb = new EMB(BackChild(IndexOfChild));
            return Emb.GetChildrenTypes();
        }

        public byte[] SaveDDS(int IndexOfDDS,int IndexOfEMB)//保存子文件也为EMB的内部贴图文件
        {
            Emb = new EMB(BackChild(IndexOfEMB));
            return Emb.BackChild(IndexOfDDS);
        }

        public void LoadDDS(int IndexOfDDS,int IndexOfEMB, byte[] infile)//载入内部贴图文件
        {
            // Replaces the texture inside the nested EMB, re-serializes that EMB and stores it as
            // this container's child, so child IndexOfEMB usually gets a new length.
            Emb = new EMB(BackChild(IndexOfEMB));
            Emb.LoadChild(IndexOfDDS, infile);
            LoadChild(IndexOfEMB, Emb.SaveEMB());
        }

        public void SaveOBJ(int IndexOfEMG, int IndexOfEMO,string fname,bool Filp)//保存子文件也为EMO的内部模型文件OBJ
        {
            Emo = new EMO(BackChild(IndexOfEMO));
            Emo.OutObj(IndexOfEMG, fname,Filp);
        }

        public void LoadOBJ(int IndexOfEMG, int IndexOfEMO, string fname, bool Filp)//载入内部模型OBJ
        {
            Emo = new EMO(BackChild(IndexOfEMO));
            Emo.LoadObj(IndexOfEMG, fname,Filp);
            LoadChild(IndexOfEMO, Emo.SaveFile());
        }

        public byte[] tSaveMat(int IndexOfMAT, int IndexOfEMM)
        {
            Emm = new EMM(BackChild(IndexOfEMM));
            return Emm.tsaveMat(IndexOfMAT);
        }

        public void tLoadMat(int IndexOfMAT, int IndexOfEMM, byte[] inbuff)
        {
            Emm = new EMM(BackChild(IndexOfEMM));
            Emm.tloadMat(IndexOfMAT, inbuff);
            LoadChild(IndexOfEMM, Emm.SaveEMM());
        }

        //下面为子文件操作函数

        public void LoadChild(int IndexOfChild, byte[] infile)//单独载入子文件，更新文件缓存
        {
            // Only the length and the stream change here; the table offsets are refreshed by
            // UpdataAddrs when SaveEMB runs.
            ChildrenLenth[IndexOfChild] = infile.Length;
            Children[IndexOfChild] = new MemoryStream(infile,true);
        }


        public void UpdataAddrs()//更新绝对地址
        {
            // Each offset adds the previous child's 16-byte-padded length and subtracts 8, because
            // offsets are relative to table entries that lie 8 bytes apart. Example:
            // ChildrenAddrs[0] = 0x60 and length 100 (padded to 0x70) give 0x60 + 0x70 - 8 = 0xC8.
            for (int i = 1; i < ChildrenNum; i++)
            {
                ChildrenAddrs[i] = ChildrenAddrs[i - 1] + (((ChildrenLenth[i - 1] - 1) / 16 + 1) * 16) - 0x08;
            }
            if (haveName == true)
            {
                // ChildrenAddrs[n-1] + n * 8 + 0x18 is the last child's absolute start, and adding
                // its padded length gives the position where SaveEMB writes the first name. All
                // name offsets shift by the same amount, so each name keeps its distance from the
                // first.
                int offset = ChildrenAddrs[ChildrenNum - 1] + ChildrenNum * 0x08 + 0x18 + (((ChildrenLenth[ChildrenNum - 1] - 1) / 16 + 1) * 16) - ChildrenNameAddrs[0];
                for (int i = 0; i < ChildrenNum; i++)
                {
                    ChildrenNameAddrs[i] += offset;
                }
            }
        }

        public byte[] BackChild(int IndexOfChild)
        {
            byte[] backbuff = new byte[ChildrenLenth[IndexOfChild]];
            Children[IndexOfChild].Seek(0, SeekOrigin.Begin);
            Children[IndexOfChild].Read(backbuff, 0, ChildrenLenth[IndexOfChild]);
            return backbuff;
        }

        public string[] BackNameOfEMO( int IndexOfChild)
        {
            Emo = new EMO(BackChild(IndexOfChild));
            return Emo.getNames();
        }

        public string[] BackNameOfEMM(int IndexOfChild)
        {
            Emm = new EMM(BackChild(IndexOfChild));
            return Emm.GetMats();
        }

    }
}
