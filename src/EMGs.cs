/*
 * Reads an EMG mesh: the vertex count, the stride and the vertex offset come from a fixed header,
 * followed by a table of parts, each with an index count and a name. SaveObj writes each vertex's
 * position, UV and normal as OBJ lines and turns each part's triangle strip into triangles under
 * its own group. LoadObj reads back only the v and vt lines. It rebuilds the EMG by copying the
 * original bytes and overwriting just each vertex's position and UV, so the output has the same
 * size and layout as the input. Both methods depend on the fields that Inital fills in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;

namespace Street_Fighter_MOD_TOOL
{
    class EMGs
    {
        private MemoryStream EmgFile;//源EMG文件


        private Int16 kSize;//一个顶点数据的长度
        private Int16 len;//顶点长度
        /// <summary>
        /// Vertex records begin at addr + 16; export and import both use that offset.
        /// </summary>
        private Int32 addr;//顶点数据地址

        private int fnum;//面的数量
        /// <summary>
        /// Absolute offsets of the part headers: each table entry plus 0x20.
        /// </summary>
        private int[] faddr;//面编号
        private string[] mianName;//面的名称
        /// <summary>
        /// Strip index count of each part; a strip of n indices yields at most n - 2 triangles.
        /// </summary>
        private int[] numOfFace;//每一个面的索引数量
        private int[] faceNUM;//每一个面的实际三角形数


        private PART[] face;//面的结构
        private byte[] backBuff;

        public EMGs(byte[] infile)
        {
            EmgFile = new MemoryStream(infile);
            Inital();
        }

        //文件初始化
        private void Inital()
        {
            ASCIIEncoding Asc = new ASCIIEncoding();
            BinaryReader rd0 = new BinaryReader(EmgFile);
            rd0.BaseStream.Seek(0x20, SeekOrigin.Begin);//寻找到特征信息
            len = rd0.ReadInt16();//顶点数据
            kSize = rd0.ReadInt16();//每个顶点的长度
            addr = rd0.ReadInt32();//顶点数据地址
            rd0.ReadInt32();//索引数据地址
            // The stored part-table offset gets 0x10 added to make it absolute.
            int address = rd0.ReadInt32() + 0x10;//面查询表地址
            rd0.BaseStream.Seek(0x2A, SeekOrigin.Begin);//面特征数据
            fnum = rd0.ReadUInt16();//共有多少个部件
            faddr = new int[fnum]; //分别记录下每个部件的在EMG中地址
            mianName = new string[fnum];//名称
            numOfFace = new int[fnum];
            face = new PART[fnum];
            faceNUM = new int[fnum];

            //下面记载地址
            rd0.BaseStream.Seek(address, SeekOrigin.Begin);
            for (int i = 0; i < fnum; i++)
            {
                faddr[i] = rd0.ReadInt32() + 0x20;//每个面部件的地址查询表
            }

            //记载每个地址的特征
            for (int j = 0; j < fnum; j++)
            {
                
                // Part header layout as read: a UInt16, the Int16 index count, another Int16, then
                // the null-terminated ASCII name starting 6 bytes in.
                rd0.BaseStream.Seek(faddr[j], SeekOrigin.Begin); //寻址到面部件数据头部
                rd0.ReadUInt16();
                numOfFace[j] = rd0.ReadInt16();//索引值的个数
                rd0.ReadInt16();

                List<byte> names = new List<byte>();
                byte b = rd0.ReadByte();
                while (b != 0x00)
                {
                    names.Add(b);
                    b = rd0.ReadByte();
                }
                mianName[j] = Asc.GetString(names.ToArray());
            }
          

        }

        //输出OBJ文件
        public void SaveObj(string fname, bool Filp)
        {
            if (File.Exists(fname))
            {
                File.Delete(fname);
            }
            BinaryReader read = new BinaryReader(EmgFile);
            StreamWriter saveFiles = new StreamWriter(File.Create(fname));

            CV3[] vt = new CV3[len]; //顶点Vertex0
            CV3[] vn = new CV3[len]; //法线normal
            CV2[] vtt = new CV2[len];//uv贴图坐标u v
            CV3[] vtt2 = new CV3[len];//用于世嘉数据的贴图坐标u v
            // Each record is read as 11 floats (44 bytes): position, normal, UV and three more
            // floats. The Seek by kSize - 44 then lands on the next record, which requires kSize
            // to be at least 44.
            read.BaseStream.Seek(addr + 16, SeekOrigin.Begin);//转移到顶点数据段

            //输出顶点数据
            for (int i = 0; i < len; i++)
            {
                // With Filp set, x is negated and y and z swap places; LoadObj applies the inverse
                // on import.
                if (Filp)
                {
                    vt[i].x = -read.ReadSingle();
                    vt[i].z = read.ReadSingle();
                    vt[i].y = read.ReadSingle();
                }
                else
                {
                    vt[i].x = read.ReadSingle();
                    vt[i].y = read.ReadSingle();
                    vt[i].z = read.ReadSingle();
                }
                vn[i].x = read.ReadSingle();
                vn[i].y = read.ReadSingle();
                vn[i].z = read.ReadSingle();
                vtt[i].x = read.ReadSingle();
                // V is negated for OBJ, and LoadObj negates it again when reading back.
                vtt[i].y = -read.ReadSingle();
                vtt2[i].x = read.ReadSingle();
                vtt2[i].y = read.ReadSingle();
                vtt2[i].z = read.ReadSingle();
                read.BaseStream.Seek(kSize - 44, SeekOrigin.Current);
                saveFiles.WriteLine(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2} ", vt[i].x, vt[i].y, vt[i].z));
            }

            saveFiles.WriteLine("\t");
            for (int i = 0; i < len; i++)
            {
                saveFiles.WriteLine(string.Format(CultureInfo.InvariantCulture, "vt {0} {1} ", vtt[i].x, vtt[i].y));
            }
            saveFiles.WriteLine("\t");

            for (int i = 0; i < len; i++)
            {
                saveFiles.WriteLine(string.Format(CultureInfo.InvariantCulture, "vn {0} {1} {2} ", vn[i].x, vn[i].y, vn[i].z));
            }
            saveFiles.WriteLine("\t");

            for (int i = 0; i < fnum; i++)
            {
                // Strip indices start 38 bytes into the part header.
                read.BaseStream.Seek(faddr[i] + 38, SeekOrigin.Begin);
                ushort[] fArr = new ushort[3];
                Face[] face = new Face[numOfFace[i]];
                fArr[0] = read.ReadUInt16();
                fArr[1] = read.ReadUInt16();
                int x = 0;
                // A sliding window over the strip: each new index forms a triangle with the two
                // before it. Triangles with a repeated index are degenerate joins and are skipped,
                // but j still advances, so the odd/even winding stays in step. Example: strip
                // 0,1,2,3 gives (1,2,3) at j = 0 and, with the first two swapped, (3,2,4) at j =
                // 1, after adding 1 for OBJ's 1-based indices.
                for (int j = 0; j < numOfFace[i] - 2; j++)
                {
                    fArr[2] = read.ReadUInt16();
                    if ((fArr[0] != fArr[1]) && (fArr[0] != fArr[2]) && (fArr[1] != fArr[2]))
                    {
                        face[x].id1 = (ushort)(fArr[j % 2] + 1);//三角带奇数位的三角形交换前两点，保持朝向一致
                        face[x].id2 = (ushort)(fArr[1 - j % 2] + 1);
                        face[x].id3 = (ushort)(fArr[2] + 1);
                        x++;
                    }
                    fArr[0] = fArr[1];
                    fArr[1] = fArr[2];
                }
                faceNUM[i] = x;
                this.face[i].face = new Face[x]; //初始化该面的大小
                //赋值该面
                for (int c = 0; c < x; c++)
                {
                    this.face[i].face[c].id1 = face[c].id1;
                    this.face[i].face[c].id2 = face[c].id2;
                    this.face[i].face[c].id3 = face[c].id3;
                }
                // The part index is prefixed to the name, so groups differ even when names repeat.
                saveFiles.WriteLine("g " + Convert.ToString(i) + mianName[i]);
                for (int j = 0; j < x; j++)
                {
                    // Indices are written in reverse order (id3, id2, id1), which flips the
                    // winding. One number serves as the v, vt and vn index because all three lists
                    // hold one entry per vertex.
                    saveFiles.WriteLine("f {2}/{2}/{2} {1}/{1}/{1} {0}/{0}/{0} ",
                        this.face[i].face[j].id1,
                        this.face[i].face[j].id2,
                        this.face[i].face[j].id3);
                }
                saveFiles.WriteLine("# {0}个面", x);
                saveFiles.WriteLine(" ");
            }
            saveFiles.Close();
        }

        //载入OBJ文件
        public byte[] LoadObj(string infname, bool Filp)
        {
            MemoryStream OUTMEM = new MemoryStream();//输出缓存

            using StreamReader objData = new StreamReader(File.OpenRead(infname));
            BinaryWriter outf = new BinaryWriter(OUTMEM);
            
            CV3[] vt = new CV3[len]; //顶点Vertex
            CV2[] vtt = new CV2[len];//uv贴图坐标
            
            // Vertices are matched by order: the k-th v and vt lines replace vertex k. Extra lines
            // beyond len throw IndexOutOfRangeException, and missing ones leave zeros.
            int v_read = 0 ,vtt_read =0;

            objData.BaseStream.Seek(0, SeekOrigin.Begin);
            while(!objData.EndOfStream)
            {
                string str1 = objData.ReadLine();
                string[] initial = str1.Split(' ');
                int k = 0;
                //读取顶点数据
                if (initial[0] == "v")
                {
                    // Up to two empty tokens caused by repeated spaces after the keyword are
                    // skipped.
                    if(initial[k+1] == "")
                        k++;
                    if(initial[k+1] == "")
                        k++;
                    if (Filp)
                    {
                        // Inverse of the export flip: the first value is negated back into x, the
                        // second becomes z and the third becomes y.
                        vt[v_read].x = -Convert.ToSingle(initial[k + 1], CultureInfo.InvariantCulture);
                        vt[v_read].z = Convert.ToSingle(initial[k + 2], CultureInfo.InvariantCulture);
                        vt[v_read].y = Convert.ToSingle(initial[k + 3], CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        vt[v_read].x = Convert.ToSingle(initial[k + 1], CultureInfo.InvariantCulture);
                        vt[v_read].y = Convert.ToSingle(initial[k + 2], CultureInfo.InvariantCulture);
                        vt[v_read].z = Convert.ToSingle(initial[k + 3], CultureInfo.InvariantCulture);
                    }
                    v_read++;
                }

                k = 0;
                //读取UV贴图
                if (initial[0] == "vt")
                {
                    if (initial[k + 1] == "")
                        k++;
                    if (initial[k + 1] == "")
                        k++;

                    vtt[vtt_read].x = Convert.ToSingle(initial[k + 1], CultureInfo.InvariantCulture);
                    vtt[vtt_read].y = -Convert.ToSingle(initial[k + 2], CultureInfo.InvariantCulture);
                    vtt_read++;
                }

            }//读取数据


            objData.Close();//读取OBJ完成

            BinaryReader oldf = new BinaryReader(EmgFile);
            oldf.BaseStream.Seek(0x00, SeekOrigin.Begin);
            // Everything before the vertex records is copied unchanged.
            byte[] temp = new byte[addr + 0x10];
            temp = oldf.ReadBytes(addr + 0x10);
            outf.Write(temp);//把addr+0x10之前的数据全部转移到新的EMG
            // Each record is rebuilt as the new position (12 bytes), the original normal (12), the
            // new UV (8) and the remaining kSize - 0x20 original bytes. The reader skips the
            // replaced old fields, so both streams stay in step.
            for (int j = 0; j < len; j++)
            {
                //按照文件结构对齐数据
                outf.Write(vt[j].x);
                outf.Write(vt[j].y);
                outf.Write(vt[j].z);
                oldf.BaseStream.Seek(12, SeekOrigin.Current);
                byte[] temp1 = new byte[12];
                temp1 = oldf.ReadBytes(12);
                outf.Write(temp1);
                outf.Write(vtt[j].x);
                outf.Write(vtt[j].y);
                oldf.BaseStream.Seek(8, SeekOrigin.Current);
                byte[] temp2 = new byte[kSize - 0x20];
                temp2 = oldf.ReadBytes(kSize - 0x20);
                outf.Write(temp2);
            }

            // Index data, part headers and everything after the vertices are copied byte for byte,
            // so faces and normals come from the original file, not from the OBJ.
            while (oldf.BaseStream.Position < oldf.BaseStream.Length)
            {
                byte temp4 = oldf.ReadByte();
                outf.Write(temp4);
            }

            BinaryReader t= new BinaryReader(OUTMEM);
            t.BaseStream.Seek(0,SeekOrigin.Begin);
            backBuff = new byte[t.BaseStream.Length];
            backBuff = t.ReadBytes((int)t.BaseStream.Length);
            return backBuff;
        }
    }
}
