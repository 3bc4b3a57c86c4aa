// Stand-in for the remote server that SMLoggerFree sends its values to: an HttpListener on a
// prefix that checks HTTP basic authentication, answers 401 to wrong credentials and otherwise
// keeps the body and answers 200.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;

namespace RemoteServer
{
  public class Server : IDisposable
  {
    private readonly HttpListener listener = new HttpListener { AuthenticationSchemes = AuthenticationSchemes.Basic };
    private readonly string login;
    private readonly string password;
    public BlockingCollection<string> Bodies { get; } = new BlockingCollection<string>();

    public Server(string prefix, string login, string password)
    {
      this.login = login;
      this.password = password;
      listener.Prefixes.Add(prefix);
      listener.Start();
      listener.BeginGetContext(Answer, null);
    }

    private void Answer(IAsyncResult result)
    {
      HttpListenerContext context;
      try
      {
        context = listener.EndGetContext(result);
        listener.BeginGetContext(Answer, null);
      }
      catch (Exception)
      {
        return; // The listener was stopped.
      }
      HttpListenerBasicIdentity identity = (HttpListenerBasicIdentity)context.User.Identity;
      if (identity.Name == login && identity.Password == password)
      {
        using (StreamReader reader = new StreamReader(context.Request.InputStream))
        {
          Bodies.Add(reader.ReadToEnd());
        }
        context.Response.StatusCode = 200;
      }
      else
      {
        context.Response.StatusCode = 401;
      }
      context.Response.Close();
    }

    public void Dispose()
    {
      listener.Close();
    }
  }

  public static class Program
  {
    // RemoteServer <prefix> <login> <password>, e.g. RemoteServer http://localhost:8080/ user pass
    public static void Main(string[] args)
    {
      using (Server server = new Server(args[0], args[1], args[2]))
      {
        Console.WriteLine("Сервер слушает " + args[0] + ". Ctrl+C завершает работу.");
        foreach (string body in server.Bodies.GetConsumingEnumerable())
        {
          Console.WriteLine(body);
        }
      }
    }
  }
}
