/*
 * Turns capture segments, sorted by start time, into a concat list of quoted "file" and "duration"
 * lines. The list is written as UTF-8 without a byte order mark.
 */
using System.IO;
using System.Text;

namespace Lanraro;

public static class CaptureTimeline59{
 static internal string Concat(IEnumerable<Segment> source,string file){
  var ordered=source.OrderBy(s=>s.Start).ToArray();
  var lines=new List<string>();
  for(int i=0;i<ordered.Length;i++){
   var item=ordered[i];
   lines.Add("file '"+item.File.Replace('\\','/').Replace("'","'\\''")+"'");
   // Each duration runs to the next segment's start, and the last one runs to its own End. For
   // example, starts 0 and 10 with a final end of 18 give durations 10 and 8. Equal starts raise
   // an IOException.
   double next=i+1<ordered.Length?ordered[i+1].Start:item.End,units=next-item.Start;
   if(units<=0)throw new IOException("Invalid capture segment timing.");
   lines.Add("duration "+Media.Num(units));
  }
  File.WriteAllLines(file,lines,new UTF8Encoding(false));return file;
 }
}
