/*
 * Converts client and server messages to and from a slice of a caller-supplied byte array, using
 * BinaryWriter and BinaryReader. Each type's GetBytes writes its fields in declaration order, and
 * GetMessage reads them back in that same order, so the two methods must change together.
 */
using System;
using System.IO;

namespace AuthenticationCommons
{
   public class ClientMessage
   {
      public int MessageCode;
      public string ActivationCode;
      public string Version;
      public string Lang;
      public int Mode;

      public ClientMessage(int mc, string ac, string ver, string lang, int md)
      {
         MessageCode = mc;
         ActivationCode = ac;
         Version = ver;
         Lang = lang;
         Mode = md;
      }

      /// <summary>
      /// Writes into buffer[index..index+count]. That stream cannot grow, so a message longer than
      /// count throws NotSupportedException, and a null string field makes BinaryWriter throw. The
      /// return value is the number of bytes written, because Position counts from index.
      /// </summary>
      public int GetBytes(byte[] buffer, int index, int count)
      {
         MemoryStream ms = new MemoryStream(buffer, index, count);
         BinaryWriter bw = new BinaryWriter(ms);

         bw.Write(MessageCode);
         // Each string is written as a length prefix followed by its UTF-8 bytes, so no separator
         // is needed. For example, "en" takes 3 bytes: the prefix 2, then two bytes.
         bw.Write(ActivationCode);
         bw.Write(Version);
         bw.Write(Lang);
         bw.Write(Mode);

         return (int)ms.Position;
      }

      /// <summary>
      /// Reading past count throws EndOfStreamException.
      /// </summary>
      public static ClientMessage GetMessage(byte[] buffer, int index, int count)
      {
         MemoryStream ms = new MemoryStream(buffer, index, count);
         BinaryReader br = new BinaryReader(ms);

         int mc = br.ReadInt32();
         string ac = br.ReadString();
         string ver = br.ReadString();
         string lang = br.ReadString();
         int md = br.ReadInt32();

         return new ClientMessage(mc, ac, ver, lang, md);
      }
   }

   public class ServerMessage
   {
      public int MessageCode;
      public string Message;
      public string LatestVersion;
      public string DownloadURL;
      public string Rights;
      public string Brokers;

      public ServerMessage(int mc, string msg, string lv, string url, string rights, string brokers)
      {
         MessageCode = mc;
         Message = msg;
         LatestVersion = lv;
         DownloadURL = url;
         Rights = rights;
         Brokers = brokers;
      }

      public int GetBytes(byte[] buffer, int index, int count)
      {
         MemoryStream ms = new MemoryStream(buffer, index, count);
         BinaryWriter bw = new BinaryWriter(ms);

         bw.Write(MessageCode);
         bw.Write(Message);
         bw.Write(LatestVersion);
         bw.Write(DownloadURL);
         bw.Write(Rights);
         bw.Write(Brokers);

         return (int)ms.Position;
      }

      public static ServerMessage GetMessage(byte[] buffer, int index, int count)
      {
         MemoryStream ms = new MemoryStream(buffer, index, count);
         BinaryReader br = new BinaryReader(ms);

         int mc = br.ReadInt32();
         string msg = br.ReadString();
         string lv = br.ReadString();
         string url = br.ReadString();
         string rights = br.ReadString();
         string brokers;

         // A payload that ends right after Rights gets an empty Brokers instead of failing. Any
         // other error while reading this field is also turned into an empty string.
         try
         {
            brokers = br.ReadString();
         }
         catch(Exception)
         {
            brokers = "";
         }


         return new ServerMessage(mc, msg, lv, url, rights, brokers);
      }
   }


}
