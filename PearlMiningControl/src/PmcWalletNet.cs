/*
 * Reads a web response as text, capped at 16 MiB of characters, and parses it as a JSON object
 * into a dictionary.
 */
using System.IO;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Net;
using System.Text;

public static class PmcWalletNet
{
    public static Dictionary<string,object> ReadDictionary(WebResponse response){
        if(response.ContentLength>16*1024*1024) throw new InvalidDataException("Explorer response is too large. Open the explorer to view this history.");
        var builder=new StringBuilder();
        using(var reader=new StreamReader(response.GetResponseStream())){
            // The declared length can be absent, so the count is checked again while reading. The
            // serializer's limit is raised to match.
            char[] buffer=new char[4096]; int read; while((read=reader.Read(buffer,0,buffer.Length))>0){ if(builder.Length+read>16*1024*1024) throw new InvalidDataException("Explorer response is too large. Open the explorer to view this history."); builder.Append(buffer,0,read); }
        }
        return new JavaScriptSerializer{MaxJsonLength=16*1024*1024}.Deserialize<Dictionary<string,object>>(builder.ToString());
    }
}
