/*
 * The start: serves one Bridge over standard input and output, one JSON request per line. Each
 * request runs on its own thread, so status and cancel reach a scan or apply that is still
 * running, and each reply is written as one JSON line under a lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;

internal static class Program {
  private static void Main() {
    // JSON lines are UTF-8 whatever the locale says.
    Console.InputEncoding=Console.OutputEncoding=new System.Text.UTF8Encoding(false);
    var bridge=new Bridge(); var output=new object(); var running=new List<Thread>(); string line;
    while ((line=Console.ReadLine())!=null) {
      if (line.Trim()=="") continue;
      string request=line;
      var thread=new Thread(() => {
        var serializer=new JavaScriptSerializer(); object id=null,reply;
        try {
          var r=serializer.Deserialize<Dictionary<string,object>>(request); object args; r.TryGetValue("id",out id); r.TryGetValue("args",out args);
          reply=new {id,ok=true,result=bridge.Dispatch((string)r["action"],args as Dictionary<string,object> ?? new Dictionary<string,object>())};
        } catch (Exception e) { reply=new {id,ok=false,error=e.Message}; }
        lock (output) Console.WriteLine(serializer.Serialize(reply));
      });
      thread.Start(); running.Add(thread);
    }
    foreach (var thread in running) thread.Join();
  }
}
