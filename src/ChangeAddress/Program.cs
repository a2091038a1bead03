/*
 * Rewrites two binary data files in place under a fixed folder inside the user's roaming
 * application data directory, replacing known 6-byte address values with new bytes. Each file is
 * read into a buffer the same size as the file, and every byte is copied through unchanged except
 * the address fields selected for substitution. Both files use the lookup table in データ, which
 * pairs each old address (as a hex string) with its replacement bytes. The first file is scanned
 * byte by byte for a marker sequence. The second is parsed with a fixed record and face layout.
 * Each file is then written back and marked hidden.
 */
namespace ChangeAddress
{
    using System;
    using System.IO;
    using System.Windows.Forms;

    static class Program
    {
        /// <summary>
        /// Handles the two files one after the other. Either file is skipped entirely when it does
        /// not exist, so a missing first file does not stop the second.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The base is the per-user roaming application data folder, and both target files live
            // in the same fixed subfolder beneath it.
            string dirpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            dirpath += "\\LogoVista_Dic\\LVEDBRSR\\1.0\\LDUserData";

            //LVEDBRSR.bmk
            string filepath = dirpath+"\\LVEDBRSR.bmk";
            if (File.Exists(filepath))
            {
                FileStream fn = new FileStream(filepath, FileMode.Open, FileAccess.Read);

                // The whole file is buffered, with fileData sized to the original length.
                // Substitutions always swap 6 bytes for 6 bytes, so the output fills exactly this
                // buffer.
                int length = (int)fn.Length;
                byte[] fileData = new byte[length];
                byte[] data;
                int cnt; //読み込んだバイト数
                int remaining = length; //残りのバイト数
                // wkcount is the next write position in fileData and advances on every copied
                // byte. remaining counts bytes not yet read from the stream.
                int wkcount = 0;

                while (remaining > 0)
                {
                    data = new byte[1];
                    // Scans one byte at a time. A read of 0 bytes means end of stream and ends the
                    // loop.
                    cnt = fn.Read(data, 0, Math.Min(1, remaining));
                    if (cnt == 0)
                        remaining = 0;
                    else
                    {
                        // BitConverter gives uppercase hex pairs joined by dashes. Removing the
                        // dashes turns byte 0x8C into "8C", and every comparison in this method
                        // uses that form.
                        string adr = BitConverter.ToString(data).Replace("-", string.Empty);
                        // A 0x8C byte may begin a target entry. The byte itself is always copied
                        // through, whether or not the following marker matches.
                        if (adr == "8C")
                        {
                            fileData[wkcount] = data[0];
                            wkcount++;
                            remaining = remaining - cnt;
                            byte[] data2 = new byte[34];
                            // Reads up to 34 bytes. Near the end of the file fewer may come back,
                            // and cnt2 holds the actual count.
                            int cnt2 = fn.Read(data2, 0, Math.Min(34, remaining));
                            adr = BitConverter.ToString(data2).Replace("-", string.Empty);
                            // Only an exact match of the 34 bytes against this fixed 68-character
                            // hex marker leads to address substitution. Anything else goes to the
                            // rescan branch below.
                            if (adr == "BB91E383588379834383938CEA8EAB93548145986190BC8EAB93542089FC92F994C5")
                            {
                                for (int j = 0; j < data2.Length; j++)
                                {
                                    fileData[wkcount] = data2[j];
                                    wkcount++;
                                }
                                remaining = remaining - cnt2;
                                // After a matched marker, 577 bytes are passed through unchanged,
                                // and the 6-byte address field follows them.
                                data2 = new byte[577];
                                cnt2 = fn.Read(data2, 0, Math.Min(577, remaining));
                                adr = BitConverter.ToString(data2).Replace("-", string.Empty);
                                for (int j = 0; j < data2.Length; j++)
                                {
                                    fileData[wkcount] = data2[j];
                                    wkcount++;
                                }
                                remaining = remaining - cnt2;
                                //LVEDBRSR.bmkの住所記述
                                data2 = new byte[6];
                                // The 6-byte address is compared as a 12-character hex string
                                // against each entry of データ.before.
                                cnt2 = fn.Read(data2, 0, Math.Min(6, remaining));
                                adr = BitConverter.ToString(data2).Replace("-", string.Empty);
                                int i = 0;
                                bool flg = false;
                                //イミダス辞典
                                for (i = 0; i < データ.before.Length; i++)
                                {
                                    // Setting i to the table length ends the search, so the first
                                    // matching entry wins. Its row in データ.after is written in
                                    // place of the original 6 bytes.
                                    if (adr == データ.before[i])
                                    {
                                        for (int j = 0; j < 6; j++)
                                        {
                                            fileData[wkcount] = データ.after[i, j];
                                            wkcount++;
                                        }
                                        i = データ.before.Length; //強制終了
                                        flg = true; //変更した場合はTrue
                                    }
                                }
                                //イミダス辞典がなかった場合
                                if (!flg)
                                {
                                    //変更しない
                                    for (int j = 0; j < data2.Length; j++)
                                    {
                                        fileData[wkcount] = data2[j];
                                        wkcount++;
                                    }
                                }
                                // remaining is reduced by bytes read, not bytes written. Both are
                                // 6 here, so the read and write positions stay in step.
                                remaining = remaining - cnt2;
                            }
                            else
                            {
                                // No marker matched, so the bytes read are copied until another
                                // 0x8C appears. That byte could begin a genuine entry and must be
                                // examined by the outer loop.
                                for (int i = 0; i < cnt2; i++)
                                {
                                    // Example: cnt2 is 34 and 0x8C sits at i = 5. Seek(5 - 34)
                                    // moves back 29 bytes to that 0x8C, and cnt2 becomes 5, so
                                    // remaining drops by only the 5 bytes consumed. The next outer
                                    // iteration then rereads the 0x8C.
                                    if (data2[i] == 0x8C)
                                    {
                                        //次の辞典名の0x8Cかもしれないので、そこから読み直す
                                        fn.Seek(i - cnt2, SeekOrigin.Current);
                                        cnt2 = i;
                                        break;
                                    }
                                    fileData[wkcount] = data2[i];
                                    wkcount++;
                                }
                                remaining = remaining - cnt2;
                            }
                        }
                        else
                        {
                            // Any byte other than 0x8C is copied unchanged.
                            fileData[wkcount] = data[0];
                            wkcount++;
                            remaining = remaining - cnt;
                        }
                    }
                }
                // The read stream is closed before the same path is reopened for writing.
                fn.Close();
                fn.Dispose();

                // ファイル属性をノーマルに変更
                System.IO.File.SetAttributes(filepath, FileAttributes.Normal);
                //ファイル作成
                fn = new FileStream(filepath, FileMode.Create, FileAccess.Write);
                // Attributes are reset to Normal first because FileMode.Create fails with an
                // access error on a hidden or read-only file. Create truncates the file, so the
                // buffer replaces its entire contents. Hidden is then applied, so the file always
                // ends up hidden whatever its earlier attributes were.
                fn.Write(fileData, 0, fileData.Length);    //書き出し
                                                           // 属性を隠しファイルに変更
                System.IO.File.SetAttributes(filepath, FileAttributes.Hidden);
                fn.Close();
                fn.Dispose();
            }

            //LVEDMEMO
            filepath = dirpath + "\\LVEDMEMO";
            // The second file is parsed as a fixed layout: header, record count, records, face
            // count, faces, then a trailing remainder.
            if (File.Exists(filepath))
            {
                FileStream fn = new FileStream(filepath, FileMode.Open, FileAccess.Read);

                int length = (int)fn.Length;
                byte[] fileData = new byte[length];
                int cnt; //読み込んだバイト数
                int remaining = length; //残りのバイト数
                int wkcount = 0;

                //ヘッダ
                byte[] data = new byte[28];
                // The 28-byte header is copied unchanged.
                cnt = fn.Read(data, 0, Math.Min(28, remaining));
                remaining = remaining - cnt;
                for (int i = 0; i < data.Length; i++)
                {
                    fileData[wkcount] = data[i];
                    wkcount++;
                }

                //件数（1バイト16進数）
                data = new byte[1];
                cnt = fn.Read(data, 0, Math.Min(1, remaining));
                remaining = remaining - cnt;
                string adrcnt = BitConverter.ToString(data).Replace("-", string.Empty);
                // Parsing the hex pair in base 16 yields the byte's value. For example, 0x0C
                // becomes "0C" and then 12, so the count ranges from 0 to 255.
                int kensu = Convert.ToInt32(adrcnt, 16);
                fileData[wkcount] = data[0];
                wkcount++;

                // The 3 bytes after the count are passed through.
                data = new byte[3];
                cnt = fn.Read(data, 0, Math.Min(3, remaining));
                remaining = remaining - cnt;
                for (int i = 0; i < data.Length; i++)
                {
                    fileData[wkcount] = data[i];
                    wkcount++;
                }

                // SEQadr will hold the two-digit uppercase hex index of the flagged record. While
                // it stays empty, it can never equal a face number string, which is always two
                // characters, so no address in this file is replaced.
                string SEQadr="";
                string adr;
                //件数分のLVEDMEMO読み込み
                for (int i = 0; i < kensu; i++)
                {
                    //NameMemoに記載している住所以外は読み込むだけ
                    data = new byte[272];
                    // Each record is 272 + 2 + 98 = 372 bytes, and only the 2-byte field in the
                    // middle is inspected.
                    cnt = fn.Read(data, 0, Math.Min(272, remaining));
                    remaining = remaining - cnt;
                    for (int j = 0; j < data.Length; j++)
                    {
                        fileData[wkcount] = data[j];
                        wkcount++;
                    }

                    data = new byte[2];
                    cnt = fn.Read(data, 0, Math.Min(2, remaining));
                    remaining = remaining - cnt;
                    adr = BitConverter.ToString(data).Replace("-", string.Empty);
                    // A record whose 2-byte field is 3A01 sets SEQadr to its index; for example, i
                    // = 10 gives "0A". If several records carry it, the last one's index is kept.
                    if (adr == "3A01")
                    {
                        SEQadr = string.Format("{0:X2}",i);
                    }
                    for (int j = 0; j < data.Length; j++)
                    {
                        fileData[wkcount] = data[j];
                        wkcount++;
                    }
                    data = new byte[98];
                    cnt = fn.Read(data, 0, Math.Min(98, remaining));
                    remaining = remaining - cnt;
                    for (int j = 0; j < data.Length; j++)
                    {
                        fileData[wkcount] = data[j];
                        wkcount++;
                    }
                }

                //面数（1バイト：16進数）
                data = new byte[1];
                cnt = fn.Read(data, 0, Math.Min(1, remaining));
                remaining = remaining - cnt;
                string adrmen = BitConverter.ToString(data).Replace("-", string.Empty);
                // The face count is parsed from its single byte the same way as the record count.
                int menKAZU = Convert.ToInt32(adrmen, 16);
                fileData[wkcount] = data[0];
                wkcount++;

                data = new byte[3];
                cnt = fn.Read(data, 0, Math.Min(3, remaining));
                remaining = remaining - cnt;
                for (int i = 0; i < data.Length; i++)
                {
                    fileData[wkcount] = data[i];
                    wkcount++;
                }

                //NameMemoアドレス
                //面数分のLVEDMEMO読み込み
                for (int i = 0; i < menKAZU; i++)
                {
                    //面NO
                    data = new byte[1];
                    // The face number byte is kept as a hex string in adr. It is compared with
                    // SEQadr to decide whether this face's two address fields may change.
                    cnt = fn.Read(data, 0, Math.Min(1, remaining));
                    remaining = remaining - cnt;
                    adr = BitConverter.ToString(data).Replace("-", string.Empty);
                    fileData[wkcount] = data[0];
                    wkcount++;
                    //NameMemoアドレス以外
                    data = new byte[267];
                    // Each face is 1 + 267 + 6 + 134 + 6 + 138 = 552 bytes and contains two 6-byte
                    // address fields.
                    cnt = fn.Read(data, 0, Math.Min(267, remaining));
                    remaining = remaining - cnt;
                    for (int j = 0; j < data.Length; j++)
                    {
                        fileData[wkcount] = data[j];
                        wkcount++;
                    }

                    //NameMemoアドレス
                    data = new byte[6];
                    cnt = fn.Read(data, 0, Math.Min(6, remaining));
                    remaining = remaining - cnt;
                    string adr6 = BitConverter.ToString(data).Replace("-", string.Empty);

                    // An address is replaced only when this face's number equals the flagged
                    // record index and the address appears in データ.before. Otherwise the original 6
                    // bytes are copied.
                    if (SEQadr == adr)
                    {
                        int j = 0;
                        bool flg = false;
                        //共有辞典
                        for (j = 0; j < データ.before.Length; j++)
                        {
                            // The first table match wins. Its replacement is exactly 6 bytes,
                            // which keeps every later offset aligned with the source.
                            if (adr6 == データ.before[j])
                            {
                                for (int k = 0; k < 6; k++)
                                {
                                    fileData[wkcount] = データ.after[j, k];
                                    wkcount++;
                                }
                                j = データ.before.Length; //強制終了
                                flg = true; //変更した場合はTrue
                            }
                        }
                        //共有辞典がなかった場合 変更しない
                        if (!flg)
                        {
                            for (int k = 0; k < data.Length; k++)
                            {
                                fileData[wkcount] = data[k];
                                wkcount++;
                            }
                        }
                    }
                    else
                    {
                        //変更しない
                        for (int j = 0; j < data.Length; j++)
                        {
                            fileData[wkcount] = data[j];
                            wkcount++;
                        }
                    }

                    //NameMemoのアドレス以外
                    data = new byte[134];
                    // The 134 bytes between the two address fields are passed through.
                    cnt = fn.Read(data, 0, Math.Min(134, remaining));
                    remaining = remaining - cnt;
                    for (int j = 0; j < data.Length; j++)
                    {
                        fileData[wkcount] = data[j];
                        wkcount++;
                    }


                    //NameMemoアドレス
                    data = new byte[6];
                    cnt = fn.Read(data, 0, Math.Min(6, remaining));
                    remaining = remaining - cnt;
                    adr6 = BitConverter.ToString(data).Replace("-", string.Empty);

                    // The second address field of the face follows the same rule as the first.
                    if (SEQadr == adr) 
                    {
                        int j = 0;
                        bool flg = false;
                        //共有辞典
                        for (j = 0; j < データ.before.Length; j++)
                        {
                            if (adr6 == データ.before[j])
                            {
                                for (int k = 0; k < 6; k++)
                                {
                                    fileData[wkcount] = データ.after[j, k];
                                    wkcount++;
                                }
                                j = データ.before.Length; //強制終了
                                flg = true; //変更した場合はTrue
                            }
                        }
                        //共有辞典がなかった場合 変更しない
                        if (!flg)
                        {
                            for (int k = 0; k < data.Length; k++)
                            {
                                fileData[wkcount] = data[k];
                                wkcount++;
                            }
                        }
                    }
                    else
                    {
                        //変更しない
                        for (int j = 0; j < data.Length; j++)
                        {
                            fileData[wkcount] = data[j];
                            wkcount++;
                        }
                    }

                    //NameMemoのアドレス以外
                    data = new byte[138];
                    // The face closes with 138 unchanged bytes.
                    cnt = fn.Read(data, 0, Math.Min(138, remaining));
                    remaining = remaining - cnt;
                    for (int j = 0; j < data.Length; j++)
                    {
                        fileData[wkcount] = data[j];
                        wkcount++;
                    }
                }

                //最終更新行
                data = new byte[remaining];
                // Whatever is left after the faces is read in one call and copied unchanged, which
                // preserves the file's length. remaining is exactly the number of unread bytes.
                cnt = fn.Read(data, 0, remaining);
                for (int i = 0; i < data.Length; i++)
                {
                    fileData[wkcount] = data[i];
                    wkcount++;
                }


                fn.Close();
                fn.Dispose();

                // ファイル属性をノーマルに変更
                System.IO.File.SetAttributes(filepath, FileAttributes.Normal);
                //ファイル作成
                fn = new FileStream(filepath, FileMode.Create, FileAccess.Write);
                // The memo file is written back with the same attribute reset, truncating write
                // and hidden flag as the first file.
                fn.Write(fileData, 0, fileData.Length);    //書き出し
                                                           // 属性を隠しファイルに変更
                System.IO.File.SetAttributes(filepath, FileAttributes.Hidden);
                fn.Close();
                fn.Dispose();
            }

        }
    }

        /// <summary>
        /// Lookup table shared by both file rewrites. before[i] is the uppercase, dash-free hex of
        /// a 6-byte address, matching BitConverter output, and after row i holds the bytes written
        /// in its place. Rows must align with before by index, and each must supply the 6 bytes
        /// read by the copy loops. In the table shown, both after rows are equal, so either old
        /// address maps to the same bytes.
        /// </summary>
        internal class データ
        {
            //変更前アドレス アドレスの長さを測る場合はLengthを取る
            public static string[] before = { "8CEA8EAB93A2","8CEA8EAB93A3" };

            //変更後アドレス　配列サイズは合わせる
            public static byte[,] after = { { 0x8c, 0xb9, 0x95, 0xf1, 0x8d, 0xdd },
                                            { 0x8c, 0xb9, 0x95, 0xf1, 0x8d, 0xdd } };
        }
}
