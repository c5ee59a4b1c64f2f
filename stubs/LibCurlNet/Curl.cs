// Stand-in per SeasideResearch.LibCurlNet (wrapper .NET di libcurl): solo i membri usati da
// Get Clips, con la richiesta HTTP GET eseguita da System.Net.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace SeasideResearch.LibCurlNet
{
    public enum CURLinitFlag
    {
        CURL_GLOBAL_ALL
    }

    public enum CURLoption
    {
        CURLOPT_URL,
        CURLOPT_WRITEFUNCTION,
        CURLOPT_WRITEDATA,
        CURLOPT_USERPWD
    }

    public enum CURLINFO
    {
        CURLINFO_RESPONSE_CODE
    }

    public static class Curl
    {
        // System.Net non richiede inizializzazioni globali
        public static void GlobalInit(int flags)
        {
        }

        public static void GlobalCleanup()
        {
        }
    }

    public class Easy
    {
        // Riceve il corpo della risposta a blocchi, restituisce i byte trattati
        public delegate int WriteFunction(byte[] buf, int size, int nmemb, object extraData);

        private string mUrl;
        private string mUserPwd;
        private WriteFunction mWriteFunction;
        private object mWriteData;

        // Codice HTTP dell'ultima richiesta, 0 senza connessione
        private int mResponseCode;

        public void SetOpt(CURLoption option, object value)
        {
            switch (option)
            {
                case CURLoption.CURLOPT_URL:
                    mUrl = (string) value;
                    break;
                case CURLoption.CURLOPT_WRITEFUNCTION:
                    mWriteFunction = (WriteFunction) value;
                    break;
                case CURLoption.CURLOPT_WRITEDATA:
                    mWriteData = value;
                    break;
                case CURLoption.CURLOPT_USERPWD:
                    mUserPwd = (string) value;
                    break;
            }
        }

        public void Perform()
        {
            mResponseCode = 0;

            // Una connessione per ogni Easy
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(mUrl);
            request.KeepAlive = false;
            if (mUserPwd != null)
            {
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(mUserPwd));
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse) request.GetResponse();
            }
            catch (WebException e)
            {
                // Anche 401 o 404 hanno una risposta, senza connessione resta 0
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    return;
                }
            }

            using (response)
            using (Stream body = response.GetResponseStream())
            {
                mResponseCode = (int) response.StatusCode;
                byte[] chunk = new byte[16384];
                int read;
                while ((read = body.Read(chunk, 0, chunk.Length)) > 0)
                {
                    mWriteFunction(chunk, 1, read, mWriteData);
                }
            }
        }

        public void GetInfo(CURLINFO info, ref int value)
        {
            value = mResponseCode;
        }

        // La connessione è già chiusa al termine di Perform
        public void Cleanup()
        {
        }
    }
}
