/*
 * xUnit tests that run Program.Main with command-line arguments against sample archives stored
 * beside this source file. They check the console output, the written files, and the archive bytes
 * read back through EMB and EMM. Run captures standard output and requires exit code 0, and each
 * test gets its own temporary directory, which Dispose removes. Each edit is checked both for the
 * intended change and for untouched siblings staying byte-identical.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace Street_Fighter_MOD_TOOL
{
    //model.emz 与 model.emb 由 ../shared/sample.py 写出，内容相同
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// CallerFilePath is filled in at compile time with this source file's path, so the samples
        /// are found beside the source rather than beside the build output.
        /// </summary>
        static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path);
        static readonly string Emz = Path.Combine(Here(), "model.emz");
        static readonly string Emb = Path.Combine(Here(), "model.emb");
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh directory.
        /// </summary>
        readonly string Tmp = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(Tmp, true);

        string T(string name) => Path.Combine(Tmp, name);

        static string[] Run(params string[] args)
        {
            StringWriter sw = new StringWriter();
            TextWriter old = Console.Out;
            Console.SetOut(sw);
            try
            {
                Assert.Equal(0, Program.Main(args));
            }
            finally
            {
                Console.SetOut(old);
            }
            // Splitting on '\n' and dropping empty entries gives one entry per printed line,
            // without the empty piece after the final newline.
            return sw.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        //小数点为逗号的区域设置下运行，OBJ中的数字仍应为点
        static void InGerman(Action a)
        {
            CultureInfo old = CultureInfo.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so any culture-dependent number
            // formatting or parsing would show up in the OBJ text.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                a();
            }
            finally
            {
                CultureInfo.CurrentCulture = old;
            }
        }

        [Fact]
        public void List_ShowsChildrenPartsMaterialsAndTextures_SameForEmzAndEmb()
        {
            string[] want =
            {
                "0 EMO model.emo", "  0 body", "  1 head",
                "1 EMM model.emm", "  0 skin", "  1 hair", "  2 cloth",
                "2 EMB model.emb", "  0 DDS DDS 64x32", "  1 DDS DDS 8x16",
                "3 Other model.ema",
            };
            Assert.Equal(want, Run("list", Emz));
            // The .emb sample must give the same listing as the .emz one.
            Assert.Equal(want, Run("list", Emb));
        }

        [Fact]
        public void Usage_WithNoUnknownOrTooFewArguments()
        {
            TextWriter old = Console.Error;
            try
            {
                // The three cases are: no arguments, an unknown command, and savedds with four of
                // the five arguments it needs.
                foreach (string[] args in new[] { new string[0], new[] { "pack", Emz }, new[] { "savedds", Emz, "2", "0" } })
                {
                    StringWriter err = new StringWriter();
                    Console.SetError(err);
                    Assert.Equal(1, Program.Main(args));
                    // All six usage lines go to standard error.
                    Assert.Equal(6, err.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
                }
            }
            finally
            {
                Console.SetError(old);
            }
        }

        [Fact]
        public void SaveDds_WritesTheTexturesBytes()
        {
            Run("savedds", Emz, "2", "0", T("t.dds"));
            byte[] got = File.ReadAllBytes(T("t.dds"));
            // The 128 bytes are the DDS magic plus its 124-byte header; the rest is the pixel data
            // of texture 0 in the sample.
            Assert.Equal(128 + 12000, got.Length);
            // The exported bytes must appear unchanged somewhere inside the archive.
            Assert.True(File.ReadAllBytes(Emb).AsSpan().IndexOf(got) > 0);
        }

        [Fact]
        public void LoadDds_ALargerTexture_ChangesOnlyThatTexture()
        {
            byte[] dds = new byte[128 + 20000];
            "DDS "u8.CopyTo(dds);
            // Sets height 128 at offset 12 and width 256 at offset 16 of the DDS header; every
            // pixel byte is 7.
            BitConverter.GetBytes(128).CopyTo(dds, 12);
            BitConverter.GetBytes(256).CopyTo(dds, 16);
            dds.AsSpan(128).Fill(7);
            File.WriteAllBytes(T("in.dds"), dds);

            Run("loaddds", Emz, "2", "0", T("in.dds"), T("out.emb"));

            EMB before = new EMB(File.ReadAllBytes(Emb)), after = new EMB(File.ReadAllBytes(T("out.emb")));
            Assert.Equal(before.GetChildrenNames(), after.GetChildrenNames());
            // Children 0, 1 and 3 must stay identical byte for byte even though child 2 grew.
            foreach (int i in new[] { 0, 1, 3 })
                Assert.Equal(before.BackChild(i), after.BackChild(i));
            Assert.Equal(dds, after.SaveDDS(0, 2));
            Assert.Equal(before.SaveDDS(1, 2), after.SaveDDS(1, 2));
        }

        [Fact]
        public void SaveObj_WritesBodyVerticesAndFaces_StripWindingAndDecimalPoint()
        {
            InGerman(() => Run("saveobj", Emz, "0", "0", T("body.obj")));
            // The expected export has vertex, UV and normal blocks, each closed by a tab line.
            // Then comes a g line for each face group, named by index and material, with faces
            // using matching 1-based v/vt/vn indices and a face-count comment. Numbers keep a
            // decimal point despite de-DE.
            Assert.Equal(new[]
            {
                "v 1.5 2 -3.25 ", "v 4 5.5 6 ", "v -1 0.125 2 ", "v 7 -8 9.5 ", "\t",
                "vt 0 -0.25 ", "vt 0.5 -0.75 ", "vt 1 -0.5 ", "vt 0.25 -1 ", "\t",
                "vn 0 1 0 ", "vn 0 0 1 ", "vn 1 0 0 ", "vn 0 1 0 ", "\t",
                "g 0skin", "f 3/3/3 2/2/2 1/1/1 ", "f 4/4/4 2/2/2 3/3/3 ", "# 2个面", " ",
                "g 1cloth", "f 4/4/4 2/2/2 3/3/3 ", "# 1个面", " ",
            }, File.ReadAllLines(T("body.obj")));
        }

        [Fact]
        public void LoadObj_AnEditedVertex_IsAllThatChanges()
        {
            Run("saveobj", Emz, "0", "0", T("body.obj"));
            string[] obj = File.ReadAllLines(T("body.obj"));
            // Changes the z value of the second vertex from 6 to 7.25.
            obj[1] = "v 4 5.5 7.25 ";
            File.WriteAllLines(T("edit.obj"), obj);

            InGerman(() => Run("loadobj", Emz, "0", "0", T("edit.obj"), T("out.emb")));
            Run("saveobj", T("out.emb"), "0", "0", T("back.obj"));

            Assert.Equal(obj, File.ReadAllLines(T("back.obj")));
            byte[] before = new EMB(File.ReadAllBytes(Emb)).BackChild(0), after = new EMB(File.ReadAllBytes(T("out.emb"))).BackChild(0);
            Assert.Equal(before.Length, after.Length);
            // Same length and one to four differing bytes means only the edited value changed and
            // nothing was moved.
            Assert.InRange(before.Zip(after).Count(p => p.First != p.Second), 1, 4);
        }

        [Fact]
        public void SaveObjThenLoadObj_WithFlip_GivesBackTheSameArchive()
        {
            Run("saveobj", Emz, "0", "1", T("head.obj"), "flip");
            // Flip negates x, so a vertex whose x is 0 prints as negative zero.
            Assert.Equal("v -0 0 10 ", File.ReadLines(T("head.obj")).First());
            Run("loadobj", Emz, "0", "1", T("head.obj"), T("out.emb"), "flip");
            // Exporting and re-importing with flip on both sides must reproduce the archive
            // exactly.
            Assert.Equal(File.ReadAllBytes(Emb), File.ReadAllBytes(T("out.emb")));
        }

        [Fact]
        public void SwapMat_SwapsShadersAndParameters_KeepingNames()
        {
            // Swaps materials 0 and 2 of child 1.
            Run("swapmat", Emz, "1", "0", "2", T("out.emb"));

            EMB before = new EMB(File.ReadAllBytes(Emb)), after = new EMB(File.ReadAllBytes(T("out.emb")));
            foreach (int i in new[] { 0, 2, 3 })
                Assert.Equal(before.BackChild(i), after.BackChild(i));
            EMM old = new EMM(before.BackChild(1)), now = new EMM(after.BackChild(1));
            Assert.Equal(new[] { "skin", "hair", "cloth" }, now.GetMats());
            byte[] skin = old.tsaveMat(0), cloth = old.tsaveMat(2);
            // Slot 0 keeps skin's 0x20-byte name and takes cloth's remaining bytes; slot 2 gets
            // the reverse.
            Assert.Equal(skin.Take(0x20).Concat(cloth.Skip(0x20)), now.tsaveMat(0));
            // The material between them reads back unchanged, even if its position moved.
            Assert.Equal(old.tsaveMat(1), now.tsaveMat(1));
            Assert.Equal(cloth.Take(0x20).Concat(skin.Skip(0x20)), now.tsaveMat(2));
        }
    }
}
