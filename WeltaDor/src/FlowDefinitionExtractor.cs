/*
 * Returns the fluid-injection phases of a video and caches them as XML beside it. An existing
 * .flowdefi.xml is read back as is. Otherwise an .avi has its subtitle stream copied by ffmpeg
 * into a .flowdefi.txt, whose tagged fluid-definition blocks are grouped into phases and written
 * to that XML. A .mov gives an empty list without a cache, and any other file type throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace WeltaDor
{
    public static class FlowDefinitionExtractor
    {
        public static async Task<List<SampleFlowPhase>> GetVideoDefinition(string videoUrl)
        {
            if (System.IO.File.Exists(videoUrl + ".flowdefi.xml"))
            {
                XmlSerializer ser = new XmlSerializer(typeof(List<SampleFlowPhase>));
                using (FileStream fs = new FileStream(videoUrl + ".flowdefi.xml", FileMode.Open))
                    return (List<SampleFlowPhase>)ser.Deserialize(fs);
            }
            else
            {
                if (Regex.IsMatch(videoUrl, ".mov$"))
                    return new List<SampleFlowPhase>();
                string FfmpegURL = "ffmpeg";
                string txtURL = videoUrl + ".flowdefi.txt";
                if (Regex.IsMatch(videoUrl, ".avi$"))
                {
                    // -an and -vn drop audio and video, and -c:s copy writes the subtitle track
                    // unchanged. ffmpeg is found by program name alone and is skipped when the
                    // text file already exists.
                    string strCmd = string.Format(" -i \"{0}\" -f rawvideo -an -vn -c:s copy \"{1}\"", videoUrl, txtURL);
                    if (!File.Exists(txtURL))
                        using (Process p = new Process())
                        {
                            p.StartInfo.FileName = FfmpegURL;    //ffmpeg程序路径
                            p.StartInfo.Arguments = strCmd;     //执行参数
                            p.StartInfo.UseShellExecute = false;//关闭操作系统外壳程序功能 
                            p.StartInfo.CreateNoWindow = true;   //不创建窗口
                            p.Start();
                            p.WaitForExit();
                            p.Close();
                        }
                }
                else
                    throw new Exception("File type not recognized");



                FileStream fs3 = new FileStream(txtURL, FileMode.Open);



                int A = -1; List<SampleFlowPhase> ret = new List<SampleFlowPhase>();
                string oldBkgdRemark = "", oldType = "";

                byte[] bytes = new byte[fs3.Length];
                fs3.Read(bytes, 0, bytes.Length);
                // Splitting on both tags puts each block body at an odd index. The loop starts at
                // 3, skipping the first block, and A counts every later block from 0, empty or
                // not.
                string[] Data = Encoding.Default.GetString(bytes).Split(new string[] { "<fluid definition>", "</fluid definition>" }, StringSplitOptions.None);
                fs3.Close();
                for (int i = 3; i < Data.Count(); i += 2)
                {
                    A++;
                    if (Data[i] == "")
                        continue;
                    // A block without its type tags throws at index 1, and an injection block also
                    // needs name and concentration tags.
                    string[] ThisTypes = Data[i].Split(new string[] { "<fluid def type>", "</fluid def type>" }, StringSplitOptions.None);
                    string[] ThisDefs = Data[i].Split(new string[] { "<fluid def name>", "</fluid def name>" }, StringSplitOptions.None);
                    string[] ThisConcs = Data[i].Split(new string[] { "<fluid def concentration>", "</fluid def concentration>" }, StringSplitOptions.None);
                    // The blocks injection X 1, injection X 1, initial baseline, injection X 1
                    // give a phase built with A = 0 and TFin 2 (one repeat plus the baseline),
                    // then a new phase at A = 3, because the baseline changed oldType. Blocks of
                    // other types change nothing, so they don't break a run.
                    switch (ThisTypes[1])
                    {
                        case "injection":
                            if (oldType == ThisTypes[1] && ThisDefs[1] + " " + ThisConcs[1] == oldBkgdRemark)
                                ret.Last().TFin++;
                            else
                            {
                                ret.Add(new SampleFlowPhase(A, float.Parse(ThisConcs[1]), ThisDefs[1]));
                                ret.Last().TFin = 0;
                                oldBkgdRemark = ThisDefs[1] + " " + ThisConcs[1];
                                oldType = ThisTypes[1];
                            }
                            break;
                        case "initial baseline":
                            if (ret.Count != 0)
                                ret.Last().TFin++;
                            oldType = "initial baseline";//除了initial basiline外的才认为是数据
                            break;

                    }
                }


                XmlSerializer ser = new XmlSerializer(typeof(List<SampleFlowPhase>));
                using (StreamWriter streamWriter = new StreamWriter(videoUrl + ".flowdefi.xml"))
                    ser.Serialize(streamWriter, ret);

                return ret;
            }
        }
    }
}
