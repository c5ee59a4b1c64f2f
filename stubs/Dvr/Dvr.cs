// Stand-in per il DVR / telecamera IP: serve una cartella come scheda SD attraverso le pagine
// web lette da Get Clips (sdlist.cgi, storage_sdlist.htm, sddownload.cgi), solo su 127.0.0.1.
// Uso: mono Dvr.exe <cartella> <porta> <utente> <password> [voci per pagina]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Dvr
{
    public class Server
    {
        // Profondità della cartella di un'ora: /<tipo>/<giorno>/<ora>
        private const int HOUR_DEPTH = 3;

        private HttpListener mListener = new HttpListener();
        private string mRoot;
        private string mAuthorization;
        private int mPageSize;

        // Cartella e pagina scelte dall'ultima chiamata a sdlist.cgi
        private string mFolder;
        private int mDepth;
        private int mPage;

        public Server(string root, int port, string user, string password, int pageSize)
        {
            mRoot = Path.GetFullPath(root);
            mAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            mPageSize = pageSize;
            mListener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Uso: mono Dvr.exe <cartella> <porta> <utente> <password> [voci per pagina]");
                Environment.Exit(1);
            }
            new Server(args[0], int.Parse(args[1]), args[2], args[3], args.Length > 4 ? int.Parse(args[4]) : 3).Start();
            Console.WriteLine("DVR in ascolto su http://127.0.0.1:" + args[1] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            mListener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            mListener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return; // Listener chiuso
                }

                using (HttpListenerResponse response = context.Response)
                {
                    byte[] body = Answer(context.Request, response);
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        private byte[] Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Headers["Authorization"] != mAuthorization)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"DVR\"");
                return new byte[0];
            }

            string path = request.QueryString["path"] ?? request.QueryString["file"] ?? "";
            string local = Path.Combine(mRoot, path.TrimStart('/'));
            switch (request.Url.AbsolutePath)
            {
                case "/cgi-bin/sdlist.cgi":
                    if (!Directory.Exists(local))
                    {
                        break;
                    }
                    mFolder = local;
                    mDepth = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Length;
                    int.TryParse(request.QueryString["page"], out mPage);
                    return new byte[0];

                case "/storage_sdlist.htm":
                    if (mFolder == null)
                    {
                        break;
                    }
                    return Encoding.UTF8.GetBytes(Listing());

                case "/cgi-bin/sddownload.cgi":
                    if (!File.Exists(local))
                    {
                        break;
                    }
                    return File.ReadAllBytes(local);
            }
            response.StatusCode = 404;
            return new byte[0];
        }

        // Pagina della cartella scelta: giorni o ore come cartelle (nome;;;;voci), file di un'ora
        // come file (nome;;;byte)
        private string Listing()
        {
            bool files = mDepth == HOUR_DEPTH;
            string[] names = Entries(mFolder, files);
            int total = Math.Max(1, (names.Length + mPageSize - 1) / mPageSize);

            StringBuilder page = new StringBuilder("<html><head><script>\n");
            page.AppendFormat("var g_totalpage = \"{0}\"; var g_curpage = \"{1}\";\n", total, mPage);
            page.Append(files ? "var g_filelistStr=\"" : "var g_folderslistStr=\"");
            foreach (string name in names.Skip((mPage - 1) * mPageSize).Take(mPageSize))
            {
                string child = Path.Combine(mFolder, name);
                if (files)
                {
                    page.Append(name + ";;;" + new FileInfo(child).Length + ",");
                }
                else
                {
                    page.Append(name + ";;;;" + Entries(child, mDepth + 1 == HOUR_DEPTH).Length + ",");
                }
            }
            page.Append("\";\n</script></head><body></body></html>\n");
            return page.ToString();
        }

        // Nomi ordinati delle sottocartelle o dei file, senza quelli nascosti
        private static string[] Entries(string folder, bool files)
        {
            return (files ? Directory.GetFiles(folder) : Directory.GetDirectories(folder))
                .Select(Path.GetFileName)
                .Where(name => !name.StartsWith("."))
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
        }
    }
}
