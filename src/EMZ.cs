/*
 * Loads a file as an EMB container, either directly or after inflating it, and forwards every
 * query and edit to that EMB. Edits stay in memory until SaveEMZ writes the bytes from SaveEMB,
 * which are written without compression.
 */
using System.IO;
using System.IO.Compression;

namespace Street_Fighter_MOD_TOOL
{
    class EMZ
    {
        private EMB Emb;
        /// <summary>
        /// Two slots for material bytes: tSaveMatN fills a slot and tLoadMatN writes it into a
        /// chosen material, so a material can be copied between indices or EMM children. The
        /// matching save must run before the load.
        /// </summary>
        private byte[] EMMbuf1;
        private byte[] EMMbuf2;
        public EMZ(string fname)
        {
            using BinaryReader rd = new BinaryReader(File.OpenRead(fname));
            // The header holds a four-byte signature and, at offset 8, the length of the
            // decompressed data.
            int magic = rd.ReadInt32();//文件标识 #EMB 或 #EMZ
            rd.ReadInt32();
            int lenthData = rd.ReadInt32();

            rd.BaseStream.Seek(0, SeekOrigin.Begin);
            byte[] temp = new byte[rd.BaseStream.Length];
            temp = rd.ReadBytes((int)rd.BaseStream.Length);
            rd.Close();

            // This is the same signature EMB checks to detect a nested EMB child. If the signature
            // matches neither branch, Emb stays null and every later call throws
            // NullReferenceException.
            if (magic == 0x424D4523)
            {
                Emb = new EMB(temp);
            }
            else if (magic == 0x5A4D4523)
            {
                
                
                 //取出压缩数据
                using FileStream fs = new FileStream(fname, FileMode.Open);
                // Compressed data begins after a 16-byte header and is inflated as raw Deflate;
                // ReadExactly throws EndOfStreamException if fewer than lenthData bytes come out.
                fs.Seek(16, SeekOrigin.Begin);
                using DeflateStream zlib = new DeflateStream(fs, CompressionMode.Decompress);
                byte[] data = new byte[lenthData];
                zlib.ReadExactly(data, 0, lenthData);
                zlib.Close();
                fs.Close();

                Emb = new EMB(data);

            }
        }

        public string[] GetChildrenNames()
        {
            return Emb.GetChildrenNames();
        }

        public int[] GetChildrenTypes()
        {
            return Emb.GetChildrenTypes();
        }

        //--------------get-------------------
        public string[] BackNameOfEMB(int IndexOfChild)
        {
            return Emb.BackNameOfEMB(IndexOfChild);
        }

        public int[] BackTypeOfEMB(int IndexOfChild)
        {
            return Emb.BackTypeOfEMB(IndexOfChild);
        }

        public string[] BackNameOfEMO(int IndexOfChild)
        {
            return Emb.BackNameOfEMO(IndexOfChild);
        }

        public string[] BackNameOfEMM(int IndexOfChild)
        {
            return Emb.BackNameOfEMM(IndexOfChild);
        }  

        public void SaveDDS(int IndexOfDDS,int IndexOfEMB,string fname)
        {
            byte[] temp = Emb.SaveDDS(IndexOfDDS,IndexOfEMB);
            if (File.Exists(fname))
            {
                File.Delete(fname);
            }
            BinaryWriter wd = new BinaryWriter(File.Create(fname));
            wd.Write(temp);
            wd.Close();
        }

        public void LoadDDS(int IndexOfDDS,int IndexOfEMB, string fname)
        {
            BinaryReader rd = new BinaryReader(File.OpenRead(fname));
            byte[] outbuff = new byte[rd.BaseStream.Length];
            outbuff = rd.ReadBytes((int)rd.BaseStream.Length);
            rd.Close();
            // This rebuilds the nested EMB only in memory; SaveEMZ must be called to write it to
            // disk.
            Emb.LoadDDS(IndexOfDDS,IndexOfEMB, outbuff);
        }

        public byte[] GetDDSBuff(int IndexOfDDS,int IndexOfEMB)
        {
            return Emb.SaveDDS(IndexOfDDS, IndexOfEMB);
        }

        //--------------------------------------
        public void SaveEMZ(string fname)
        {
            byte[] outbuff = Emb.SaveEMB();
            if (File.Exists(fname))
            {
                File.Delete(fname);
            }
            BinaryWriter wd = new BinaryWriter(File.Create(fname));
            wd.Write(outbuff);
            wd.Close();
        }

        public void SaveOBJ(int IndexOfEMG, int IndexOfEMO ,string fname,bool Filp)
        {
            Emb.SaveOBJ(IndexOfEMG, IndexOfEMO,fname,Filp);
        }

        public void LoadOBJ(int IndexOfEMG, int IndexOfEMO, string fname, bool Filp)
        {
            Emb.LoadOBJ(IndexOfEMG, IndexOfEMO, fname,Filp);
        }

        public void tSaveMat1(int IndexOfMAT, int IndexOfEMM)
        {
            EMMbuf1 = Emb.tSaveMat(IndexOfMAT, IndexOfEMM);
        }

        public void tSaveMat2(int IndexOfMAT, int IndexOfEMM)
        {
            EMMbuf2 = Emb.tSaveMat(IndexOfMAT, IndexOfEMM);
        }

        public void tLoadMat1(int IndexOfMAT, int IndexOfEMM)
        {
            Emb.tLoadMat(IndexOfMAT, IndexOfEMM, EMMbuf1);
        }

        public void tLoadMat2(int IndexOfMAT, int IndexOfEMM)
        {
            Emb.tLoadMat(IndexOfMAT, IndexOfEMM, EMMbuf2);
        }


    }

    

}
