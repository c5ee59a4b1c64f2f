using System;
using System.ComponentModel;
using System.Collections;

using System.Text.RegularExpressions;
using SeasideResearch.LibCurlNet;
using System.Windows.Forms;
using System.IO;
using GetClips.Properties;

namespace GetClips
{
    /// <summary>
    /// HTTP client for the DVR's SD-card pages, built on libcurl. It lists dates, hours and files
    /// and downloads the clips on a BackgroundWorker. All page parsing reads from one static memory
    /// buffer.
    /// </summary>
    public class Network
    {
        #region Definizioni

        /// <summary>
        /// Codes passed as the first argument of OnNetworkMessage. The second argument is the
        /// message text, or null when the status is 200.
        /// </summary>
        public const int MSG_GET_DATES_DONE = 10;
        public const int MSG_GET_CLIPS_DONE = 20;
        public const int MSG_GET_CLIPS_UPDATE = 30;

        // Prima pagina degli elenchi del DVR
        public const int FIRST_PAGE = 1;

        // Dimensione iniziale del buffer di memoria in byte
        private const int MAX_BUFFER_SIZE = 100000;

        // Percorso di storage_sdlist.htm per recuperare le variabili
        private const string PATH_STORAGE_SDLIST = "/storage_sdlist.htm";

        // Percorso della lista degli oggetti
        private const string PATH_SDLIST = "/cgi-bin/sdlist.cgi?path=/";

        // Percorso di download del file
        private const string PATH_SDDOWNLOAD = "/cgi-bin/sddownload.cgi?file=/";

        // Reg (var g_totalpage ="4";)
        private const string VAR_TOTAL_PAGES = "[\\n|\\r]var[\\s]+g_totalpage[\\s]*=.+\"([0-9]+)\".+;";

        // Reg (var g_folderslistStr="/20150302,2,1425329676,1425341830,\"2,0\";/20150301,2,1425242921,1425255584,\"2,0\";/20150228,2,1425154786,1425167413,\"2,0\";/20150227,2,1425067757,1425080415,\"2,0\";";)
        private const string VAR_FOLDERS_LIST = "[\\n|\\r]var[\\s]+g_folderslistStr[\\s]*=.*";

        // Reg (var g_filelistStr ="004,20150227182651,20150227213010,0,16222272,665.9M,27;";)
        private const string VAR_FILES_LIST = "[\\n|\\r]var[\\s]+g_filelistStr[\\s]*=.*";

        // Parametro di navigazione in pagina
        private const string PARAM_PAGE = "&page=";

        #endregion

        #region Istanze

        // BackGroundWorker per le lista campioni
        private BackgroundWorker mWorkerGetClips;

        // Callback esterna per i messaggi
        private OnNetworkMessage mOnNetworkMessage;

        // Client HTTP per la connessione
        private Easy mCURL;

        // Lista delle date nel formato uno a uno non trattato        
        private Hashtable mDates;

        // Lista di selezione da scaricare
        private ArrayList mSelection;

        // Lista delle ore per giorno        
        private ArrayList mHours;

        // Lista dei file per ora
        private ArrayList mFiles;

        // Buffer di memoria
        private static byte[] mBuffer;
        #endregion

        #region Oggetti
        // Oggetto per lo stato di elaborazione
        private bool mIsWorking;
        /// <summary>
        /// Write position in mBuffer for WriteToBuffer. It must be reset to 0 before each request;
        /// otherwise new data is appended after the old.
        /// </summary>
        private static int mOffset = 0;

        // Lista delle date discendenti in ordine di inserimento        
        public Hashtable Dates
        {
            get
            {
                return this.mDates;
            }
        }

        // Data selezionata per il recupero del dettaglio
        public ArrayList Hours
        {
            get
            {
                return this.mHours;
            }
        }
        #endregion

        // Ultimo codice restituito dalla connessione
        private int mLastStatus = 200;

        /// <summary>
        /// The constructor reallocates the static buffer, so every instance shares the most recent
        /// allocation.
        /// </summary>
        public Network(OnNetworkMessage onNetworkMessage)
        {
            // Buffer di memoria
            mBuffer = new byte[MAX_BUFFER_SIZE];

            // Inizializzazione oggetti Hashtable
            this.mDates = new Hashtable();
            this.mSelection = new ArrayList();
            this.mHours = new ArrayList();
            this.mFiles = new ArrayList();

            // Callback con richieste e risposte
            this.mOnNetworkMessage = onNetworkMessage;

            // Messaggi processati dall'oggetto handle
            this.mWorkerGetClips = new BackgroundWorker();
            this.mWorkerGetClips.WorkerReportsProgress = true;
            this.mWorkerGetClips.WorkerSupportsCancellation = true;
            this.mWorkerGetClips.DoWork += new DoWorkEventHandler(GetClips);
            this.mWorkerGetClips.ProgressChanged += new ProgressChangedEventHandler(GetClipsUpdate);
            this.mWorkerGetClips.RunWorkerCompleted += new RunWorkerCompletedEventHandler(GetClipsDone);
        }

        /// <summary>
        /// The dates are copied so that the caller's list can change while the worker runs.
        /// RunWorkerAsync throws InvalidOperationException if the worker is already busy.
        /// </summary>
        public void BeginGetClips(ArrayList dates)
        {
            // Accoda a selection
            this.mSelection.Clear();
            foreach (string date in dates)
            {
                this.mSelection.Add(date);
            }

            // Esegui il background worker per le clips            
            this.mWorkerGetClips.RunWorkerAsync();
        }

        // Annulla tutte le richieste in esecuzione
        public void EndGetClips()
        {
            // Ferma il background worker
            this.mWorkerGetClips.CancelAsync();
        }

        // Recupera le date disponibili nel DVR
        public void GetDates(int page)
        {
            // Fetches one page and recurses until total_pages is reached. The dates accumulate in
            // mDates, which is cleared only on FIRST_PAGE, so callers must start at 1.
            int total_pages = 1;

            // Definizione totale pagine per i dati
            if (page == FIRST_PAGE)
            {
                this.mDates.Clear();
            }

            // Interroga il server istanziando una nuova interfaccia
            this.mLastStatus = GetDocument(PATH_SDLIST + GetClipsType() + PARAM_PAGE + page);

            // Se la chiamata è andata a buon fine
            if (this.mLastStatus == 200 && GetDocument(PATH_STORAGE_SDLIST) == 200)
            {
                // Conversione in stringa                
                String document = System.Text.Encoding.UTF8.GetString(mBuffer);

                // Definizione totale pagine per i dati
                MatchCollection matches = Regex.Matches(document, VAR_TOTAL_PAGES, RegexOptions.IgnoreCase);
                if (matches.Count > 0 && matches[0].Groups.Count > 0)
                {
                    // When parsing fails, TryParse sets total_pages to 0. The page >= total_pages
                    // test below then still sends the notification.
                    int.TryParse(matches[0].Groups[1].Value, out total_pages);
                }

                // Inizializza la lista di banca dati della pagina
                matches = Regex.Matches(document, VAR_FOLDERS_LIST, RegexOptions.IgnoreCase);
                if (matches.Count > 0)
                {
                    // Primo livello
                    String[] dates = matches[0].Value.Split(new char[] { '\"', ',' });
                    bool ignore_first = true;
                    foreach (String date in dates)
                    {
                        // Possibile elemento d'intestazione
                        if (ignore_first)
                        {
                            ignore_first = false;
                            continue;
                        }

                        // EOL
                        if (date == String.Empty)
                        {
                            break;
                        }

                        // Secondo livello
                        String[] data = date.Split(new char[] { ';' });
                        if (data.Length > 4)
                        {
                            // Hashtable.Add throws ArgumentException on a duplicate key, for
                            // example when the same date appears on two pages.
                            this.mDates.Add(data[0], data[4]);
                        }
                    }
                }


                // Ricorsione per il recupero nelle pagine successive
                if (page < total_pages)
                {
                    this.GetDates(page + 1);
                }
            }

            // Notifica di fine raccolta dati, anche quando una pagina successiva non riesce
            if (page >= total_pages)
            {
                this.mOnNetworkMessage(MSG_GET_DATES_DONE,
                    this.GetStatusMessage(this.mLastStatus)
                    );
            }
        }

        // Recupera le ore disponibili per giorno
        public int GetClipsHours(String date, int page)
        {
            // Definizione totale pagine per i dati
            if (page == FIRST_PAGE)
            {
                this.mHours.Clear();
            }

            // Interroga il server istanziando una nuova interfaccia
            if (GetDocument(PATH_SDLIST + GetClipsType() + "/" + date + PARAM_PAGE + page) == 200 &&
                GetDocument(PATH_STORAGE_SDLIST) == 200)
            {
                // Default delle pagine
                int total_pages = 1;

                // Conversione in stringa                
                String document = System.Text.Encoding.UTF8.GetString(mBuffer);

                // Definizione totale pagine per i dati
                MatchCollection matches = Regex.Matches(document, VAR_TOTAL_PAGES, RegexOptions.IgnoreCase);
                if (matches.Count > 0 && matches[0].Groups.Count > 0)
                {
                    int.TryParse(matches[0].Groups[1].Value, out total_pages);
                }

                // Inizializza la lista di banca dati della pagina
                matches = Regex.Matches(document, VAR_FOLDERS_LIST, RegexOptions.IgnoreCase);
                if (matches.Count > 0)
                {
                    // Primo livello
                    String[] hours = matches[0].Value.Split(new char[] { '\"', ',' });
                    bool ignore_first = true;

                    foreach (String hour in hours)
                    {
                        // Possibile elemento d'intestazione
                        if (ignore_first)
                        {
                            ignore_first = false;
                            continue;
                        }

                        // EOL
                        if (hour == String.Empty)
                        {
                            break;
                        }

                        // Secondo livello
                        String[] data = hour.Split(new char[] { ';' });
                        if (data.Length > 4)
                        {
                            // Per ogni file senza clips, salta
                            int tot_clips = 0;
                            if (int.TryParse(data[4], out tot_clips) && tot_clips > 0)
                            {
                                this.mHours.Add(data[0]);
                            }
                        }
                    }
                }

                // Ricorsione per il recupero nelle pagine successive
                if (page < total_pages)
                {
                    this.GetClipsHours(date, page + 1);
                }
            }


            return this.mHours.Count;
        }

        // Verifica il tipo di clips da recuperare nel DVR
        public String GetClipsType()
        {
            // The path segment for the type is "Video" or "Picture". The dialog's "Immagini" label
            // is never sent.
            return Program.Settings.Config.TypeVid ? "Video" : "Picture";
        }

        // Attende la fine del thread di interrogazione
        public void Wait()
        {
            // Polls for up to 100 × 100 ms, which is 10 s. It returns when the time is up even if
            // the worker is still running.
            int cnt = 100;
            while (this.mIsWorking && cnt-- > 0)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        // Eseguito dal BackGround Worker, legge i dati dal DVR e scarica le clips
        private void GetClips(object sender, DoWorkEventArgs e)
        {
            // Inizializzazione
            this.mIsWorking = true;

            // Nessun errore in esecuzione
            this.mLastStatus = 200;
            
            // Primi livelli della selezione impostata
            foreach (String select in mSelection)
            {
                // Data
                string date = string.Empty;

                // Default reset
                if (this.mWorkerGetClips.CancellationPending || this.mLastStatus != 200)
                {
                    break;
                }

                // Secondo livello
                int hour_sep = select.IndexOf('_');
                if (hour_sep > 0)
                {
                    // La chiave è del tipo giorno_ora
                    this.mHours.Clear();
                    this.mHours.Add(select.Substring(hour_sep + 1));
                    date = select.Substring(0, hour_sep);
                }
                else
                {
                    // È una data senza selezione oraria
                    date = select;

                    // Recupera tutte le ore della data selezionata
                    GetClipsHours(date, FIRST_PAGE);
                }

                // Recupera le clips della data ricavata ora hh:MM:ss
                foreach (String hour in this.mHours)
                {
                    // Default reset
                    if (this.mWorkerGetClips.CancellationPending || this.mLastStatus != 200)
                    {
                        break;
                    }

                    // Messaggio
                    int saved = 0;                    

                    // Recupera l'elenco dei file in una certa data e ora                    
                    int totals = GetClipsFiles(date, hour, FIRST_PAGE);

                    // Scarica ogni file nei percorsi in configurazione
                    foreach (String file in this.mFiles)
                    {
                        // Reset di esecuzione
                        if (this.mWorkerGetClips.CancellationPending || this.mLastStatus != 200)
                        {
                            break;
                        }

                        // Recupera il file in argomento nella cartella specificata
                        if (GetFile(date, hour, file) == 200)
                        {                            
                            // The progress percentage is always 0; only the text is used. saved
                            // counts successful downloads out of the files listed, for example
                            // "Scaricate 3 di 12".
                            this.mWorkerGetClips.ReportProgress(0, "Data " + date + " - Ora " + hour + " - Scaricate " + ++saved + " di " + totals + " clips");                            
                        }
                    }
                }
            }

            // Dopo il ciclo
            if (mWorkerGetClips.CancellationPending)
            {
                e.Cancel = true;
                // -1 is mapped by GetStatusMessage to "processo interrotto" for the completion
                // callback.
                this.mLastStatus = -1;
            }

            // Reset esecuzione
            this.mIsWorking = false;
        }

        // Al termine del ciclo del BackgroundWorker
        private void GetClipsDone(object sender, RunWorkerCompletedEventArgs e)
        {
            // Invoca la callback passando in argomento il codice di completamento
            this.mOnNetworkMessage(MSG_GET_CLIPS_DONE,
                this.GetStatusMessage(this.mLastStatus)
                );
        }

        // Recupera l'elenco dei files nel DVR
        private int GetClipsFiles(String date, String hour, int page)
        {
            if (page == FIRST_PAGE)
            {
                this.mFiles.Clear();
            }

            // Interroga il server istanziando una nuova interfaccia
            if (GetDocument(PATH_SDLIST + GetClipsType() + "/" + date + "/" + hour + PARAM_PAGE + page) == 200 &&
                GetDocument(PATH_STORAGE_SDLIST) == 200)
            {
                // Conversione in stringa                
                String document = System.Text.Encoding.UTF8.GetString(mBuffer);

                // Default delle pagine
                int total_pages = 1;

                // Definizione totale pagine per i dati
                MatchCollection matches = Regex.Matches(document, VAR_TOTAL_PAGES, RegexOptions.IgnoreCase);
                if (matches.Count > 0 && matches[0].Groups.Count > 0)
                {
                    int.TryParse(matches[0].Groups[1].Value, out total_pages);
                }

                // Inizializza la lista di banca dati della pagina
                matches = Regex.Matches(document, VAR_FILES_LIST, RegexOptions.IgnoreCase);
                if (matches.Count > 0)
                {
                    // Primo livello
                    String[] files = matches[0].Value.Split(new char[] { '\"', ',' });
                    Boolean ignore_first = true;
                    foreach (String file in files)
                    {
                        // Possibile elemento d'intestazione
                        if (ignore_first)
                        {
                            ignore_first = false;
                            continue;
                        }

                        // Secondo livello
                        String[] data = file.Split(new char[] { ';' });
                        if (data.Length > 3)
                        {
                            // Per ogni file senza clips, salta
                            int tot_clips = 0;
                            if (int.TryParse(data[3], out tot_clips) && tot_clips > 0)
                            {
                                this.mFiles.Add(data[0]);
                            }
                        }
                    }
                }

                // Ricorsione per il recupero nelle pagine successive
                if (page < total_pages)
                {
                    this.GetClipsFiles(date, hour, page + 1);
                }
            }

            return this.mFiles.Count;
        }

        // Durante l'elaborazione del BackgroundWorker
        private void GetClipsUpdate(object sender, ProgressChangedEventArgs e)
        {
            this.mOnNetworkMessage(MSG_GET_CLIPS_UPDATE, (String) e.UserState);
        }

        // Recupera il documento per url passata
        private int GetDocument(String document)
        {
            // Reset so that a request yielding no response code reports 0, which is shown as
            // "connessione non riuscita".
            this.mLastStatus = 0;

            // Offset buffer reset
            mOffset = 0;

            // Buffer reset
            Array.Clear(mBuffer, 0, mBuffer.Length);

            // Nuova libreria per la chiamata
            mCURL = new Easy();

            // Callback di riempimento
            Easy.WriteFunction callback = new Easy.WriteFunction(WriteToBuffer);

            ////////////////////////////////////////////////////////////////
            ///  Imposta le opzioni del client 
            ////////////////////////////////////////////////////////////////
            mCURL.SetOpt(CURLoption.CURLOPT_URL, 
                Program.SCHEME + Program.Settings.Config.Host + (Program.Settings.Config.PortWeb != 80 ? ":" + Program.Settings.Config.PortWeb : "") + document);
            mCURL.SetOpt(CURLoption.CURLOPT_WRITEFUNCTION, callback);
            mCURL.SetOpt(CURLoption.CURLOPT_USERPWD, Program.Settings.Config.Username + ":" + Program.Settings.Config.Password);

            // Esegue la richiesta
            mCURL.Perform();

            // Ricava il codice di errore restituito dalla chiamata
            mCURL.GetInfo(CURLINFO.CURLINFO_RESPONSE_CODE, ref this.mLastStatus);

            // Libera le risorse della connessione
            mCURL.Cleanup();

            // Restituisce il codice di completamento
            return this.mLastStatus;
        }

        // Scarica il file argomento
        private int GetFile(String date, String hour, String file)
        {
            // Risultato della chiamata
            int result = 0;

            // Offset buffer reset
            mOffset = 0;

            // Verifica della cartella di download
            string path = Program.Settings.Config.Path;
            if (path == null || path.Equals(""))
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Clips");

                // Imposta il percorso di default                
                Program.Settings.Config.Path = path;
                Program.Settings.Save();
            }

            if (!File.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Il file deve restare all'interno della cartella di download
            string folder = Path.GetFullPath(path);
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                folder += Path.DirectorySeparatorChar;
            }

            string target = Path.GetFullPath(path + (path.EndsWith("\\") ? "" : "\\") + file);
            // A file name that resolves outside the folder, such as "..\x.avi", returns 0. No file
            // is created and no progress is counted.
            if (!target.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            {
                return result;
            }

            ////////////////////////////////////////////////////////////////
            ///  Destinazione di salvataggio del file
            ////////////////////////////////////////////////////////////////
            using (FileStream fs = new FileStream(target, FileMode.Create))
            {
                // Nuova libreria per la chiamata
                mCURL = new Easy();

                // Callback di riempimento
                Easy.WriteFunction callback = new Easy.WriteFunction(WriteToFile);

                ////////////////////////////////////////////////////////////////
                ///  Imposta le opzioni del client per il download del file
                ////////////////////////////////////////////////////////////////
                mCURL.SetOpt(CURLoption.CURLOPT_URL, 
                    Program.SCHEME + Program.Settings.Config.Host + (Program.Settings.Config.PortWeb != 80 ? ":" + Program.Settings.Config.PortWeb : "") + 
                    PATH_SDDOWNLOAD + GetClipsType() + "/" + date + "/" + hour + "/" + file);
                mCURL.SetOpt(CURLoption.CURLOPT_WRITEDATA, fs);
                mCURL.SetOpt(CURLoption.CURLOPT_WRITEFUNCTION, callback);
                mCURL.SetOpt(CURLoption.CURLOPT_USERPWD, Program.Settings.Config.Username + ":" + Program.Settings.Config.Password);

                // Esegue la richiesta
                mCURL.Perform();

                // Ricava il codice di errore restituito dalla chiamata
                mCURL.GetInfo(CURLINFO.CURLINFO_RESPONSE_CODE, ref result);

                // Libera le risorse della connessione
                mCURL.Cleanup();

            } // using

            return result;
        }

        // Recupera il messaggio per codice libcurl
        private String GetStatusMessage(int code)
        {
            // 200 maps to null, which tells the callbacks "no error". 501 and any unlisted code
            // get the generic text with the number.
            switch (code)
            {
                // Callback controllata
                case -1:
                    return "processo interrotto";

                // Non collegato
                case 0:
                    return "connessione non riuscita";

                case 200:
                    return null;

                // Non autorizzato
                case 401:
                    return "autenticazione non riuscita, verificare i dati di accesso";

                // Non trovato
                case 404:
                    return "indirizzo non valido";

                // Errore interno del server
                case 500:
                    return "errore interno del server";

                // Server occupato
                case 502:
                    return "server occupato";

                // Non implementato
                case 501:
                default:
                    return "errore generico - codice: " + code;
            }
        }        

        /// <summary>
        /// Funzione di CallBack (Scarica un documento nel buffer di memoria)
        /// </summary>
        /// <param name="buf">Buffer per lo scarico</param>
        /// <param name="size">Dimensione del blocco</param>
        /// <param name="nmemb">Numero di blocchi</param>
        /// <param name="extraData">Parametro aggiuntivi</param>
        private static int WriteToBuffer(byte[] buf, int size, int nmemb, object extraData)
        {            
            // Il buffer cresce con il documento
            if (mOffset + size * nmemb > mBuffer.Length)
            {
                // The buffer grows to the exact size needed and never shrinks. For example, an
                // offset of 99 000 plus a 16 384-byte chunk on a 100 000-byte buffer resizes it to
                // 115 384.
                Array.Resize(ref mBuffer, mOffset + size * nmemb);
            }

            Buffer.BlockCopy(buf, 0, mBuffer, mOffset, size * nmemb);
            mOffset += size * nmemb;
            return size * nmemb;
        }

        /// <summary>
        /// Funzione di CallBack (Scarica un file tramite Http.GET)
        /// </summary>
        /// <param name="buf">Buffer per lo scarico</param>
        /// <param name="size">Dimensione del blocco</param>
        /// <param name="nmemb">Numero di blocchi</param>
        /// <param name="extraData">Parametro aggiuntivi</param>
        private static int WriteToFile(byte[] buf, int size, int nmemb, object extraData)
        {
            ////////////////////////////////////////////////////////////////
            ///  Il file è passato tramite CURLOPT_WRITEDATA come parametro extraData
            ////////////////////////////////////////////////////////////////
            FileStream file = (FileStream) extraData;

            // Scrive il buffer dei Bytes in archivio file
            file.Write(buf, 0, size * nmemb);
            return size * nmemb;
        }

        // Chiamata di tipo event per successo o errore variabili sulla lista campioni
        public delegate void OnGetClips(string error);
        
        // Chiamata di tipo event per successo o errore variabili sulla lista date
        public delegate void OnGetDates(string error);

        // Chiamata di tipo event per tutti i messaggi
        public delegate void OnNetworkMessage(int code, String data);
    }
}
