using System;
using System.Text;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;



namespace ConsoleApplication2
{
    class SmsSender
    {
        [STAThread]
        static void Main(string[] args)
        {
            Console.WriteLine("SMSS SMS Gateway Start");

            // Gateway base address
            String infobipBase = Environment.GetEnvironmentVariable("INFOBIP_URL") ?? "https://api.infobip.com";


            // Check internet connection
            try
            {

                System.Net.Dns.GetHostByName(new Uri(infobipBase).Host);
            }
            catch
            {
                Console.WriteLine("Internet Connection Problem");
                Console.ReadLine();
                return;
            }





            // Core logic to read the markup files and send bulk sms
            String failDir = @"C:/smss/Fail";
            String retryDir = @"C:/smss/Retry";
            String originalDir = @"C:/smss/Original";
            String successDir = @"C:/smss/Success";
            
            
            String logDir = @"C:/smss/Reports";

            //Source Msisdn - 
            string sourceMSISDNFile = @"C:/smss/Config/sourceMSISDN.ini";



            // Check dir existing
            if (!Directory.Exists(failDir))
            {
                Directory.CreateDirectory(failDir);
            }

            if (!Directory.Exists(originalDir))
            {
                Directory.CreateDirectory(originalDir);
            }

            if (!Directory.Exists(retryDir))
            {
                Directory.CreateDirectory(retryDir);
            }

            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }


            if (!Directory.Exists(successDir))
            {
                Directory.CreateDirectory(successDir);
            }


            if (!File.Exists(sourceMSISDNFile))
            {
                Console.WriteLine("Please setup config file config.xml in root");
                Console.ReadLine();
                return;
            }

            //read sourceMSISDNFile
            StreamReader sr1 = File.OpenText(sourceMSISDNFile);
            string sourceMsisdnPattern = sr1.ReadLine();
            string sourceMsisdn;

            var r = Regex.Match(sourceMsisdnPattern, "\\+[0-9]{11}");
            if (r.Success)
            {
                sourceMsisdn = r.Groups[0].Value;
            }
            else
            {
                Console.WriteLine("Invalid source number, please check C:\\smss\\Config\\sourceMSISDN.example.ini");
                return;
            }

  

            // 1) Read sms file from those dir and write to retry folder
            string[] text_path_files = Directory.GetFiles(@"C:/obrino/sms", @"*.SMS");
            int fileIndex = 0;
            int phoneIndex = 0;

            foreach (string full_path in text_path_files)
            {

                fileIndex += 1;
 
                StreamReader TextCSV = File.OpenText(full_path);
                string data = null;


                while ((data = TextCSV.ReadLine()) != null)
                {

                    phoneIndex += 1;


                    string retry_full_path = string.Format(@"{0}/{1}__{2}_{3}.SMS",
                                                retryDir,
                                                DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"),
                                                fileIndex,
                                                phoneIndex);

                    TextWriter tw = new StreamWriter(retry_full_path);



                    tw.WriteLine(data);

                    tw.Close();



                }


                TextCSV.Close();


                string moveToPath = string.Format(@"{0}/{1}__{2}.SMS",
                                                    originalDir,
                                                    DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"),
                                                    fileIndex);

                File.Move(full_path, moveToPath);
            }



            // 2) read sms file in retry folder to memory
            string[] files = Directory.GetFiles(retryDir, @"*.SMS");

            if (files.Length < 1)
            {
                Console.WriteLine("There is nothing to send (Press enter to quit)\n");
                Console.ReadLine();
                return;
            }
            else
            {


                string authUsername;
                string authPassword;

                try
                {
                     authUsername = args[0];
                     authPassword = args[1];
                }
                catch
                {
                    Console.WriteLine("Please set arguments 'smss.exe username password'" );
                    Console.ReadLine();
                    return;
                }
               

                //report
                string reportFile = string.Format(@"{0}/{1}.csv", logDir, DateTime.Now.ToString("yyyy_MM")); ;
                StreamWriter reportFileWrite;

                int credit;


                try
                {
                    //get credits
                    String data2 = String.Format(@"{2}/api/command?username={0}&password={1}&cmd=CREDITS",
                  Uri.EscapeDataString(authUsername),
                  Uri.EscapeDataString(authPassword), infobipBase);
                    WebRequest request2 = WebRequest.Create(data2);
                    request2.Proxy = GlobalProxySelection.GetEmptyWebProxy();
                    request2.Credentials = CredentialCache.DefaultCredentials;
                    HttpWebResponse response2 = (HttpWebResponse)request2.GetResponse();
                    Stream dataStream2 = response2.GetResponseStream();
                    // Open the stream using a StreamReader for easy access.
                    StreamReader reader2 = new StreamReader(dataStream2);
                    // Read the content.
                    string responseFromServer2 = reader2.ReadToEnd();
                    string[] temp2 = responseFromServer2.Split('.');

                    credit = Convert.ToInt32(temp2[0]);
                }
                catch 
                {
                    Console.WriteLine("Could not verify username and password");
                    Console.ReadLine();
                    return;
                }




                // CREATE REPORT FILE
                if (File.Exists(reportFile))
                {
                    reportFileWrite = File.AppendText(reportFile);  
                }
                else
                {
                    reportFileWrite = File.CreateText(reportFile);
                    reportFileWrite.WriteLine("Date | Mobile Number | Result | Message | Info");
                       
                }



                if (credit - files.Length < 20)
                {
                    Console.WriteLine("Warning: You will only have {0} SMS credits left after this! (Please contact info@smscredits.example to purchase more credits) (Press enter to continue)\n", (credit - files.Length));
                    Console.ReadLine();
                }

                int loopIndex = 0;

                // Read every file 
                foreach (string full_path in files)
                {
                    loopIndex += 1;

                    //read sms tsv file
                    StreamReader TextCSV = new StreamReader(full_path);
                    
                    string data = TextCSV.ReadLine();

                    //close tsv file
                    TextCSV.Close();


                    //split tsv data
                    string[] temp = data.Split('\t');

                    string toMsisdn = temp[0];
                    string senderMessage1 = temp[1];

                    // replace '&' to ' '
                    string senderMessage2 = senderMessage1.Replace("&", " ");
                    string senderMessage3 = senderMessage2.Replace("?", " ");
                    string senderMessage4 = senderMessage3.Replace("<", " ");
                    string senderMessage5 = senderMessage4.Replace(">", " ");
                    string senderMessage6 = senderMessage5.Replace(";", " ");


                    string senderMessage = senderMessage6;



                    // Success dir path
                    String successDirPath = String.Format(@"{0}/{1}",
                                                            successDir,
                                                            DateTime.Now.ToString("yyyy_MM")
                        );


                    // Success save path
                    String successSaveFilePath = String.Format(@"{0}/{1}_{2}.SMS",
                                                                successDirPath,
                                                                DateTime.Now.ToString("dd_HH_mm_ss"),
                                                                loopIndex
                        );
                    

                    // Fail save path
                    String failSaveFilePath = String.Format(@"{0}/{1}_{2}.SMS",
                                                            failDir,
                                                            DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"),
                                                            loopIndex
                        );


                    // remove "+" in the number
                    string msisdn = toMsisdn.Replace("+", "");



                    string xmlBodyStringWith5 = @"<SMS><authentification><username>{0}</username><password>{1}</password></authentification><message><sender>{2}</sender><text>{3}</text><srcton>5</srcton><srcnpi>0</srcnpi></message><recipients><gsm>{4}</gsm></recipients></SMS>";
                    string xmlBodyString = string.Format(xmlBodyStringWith5,
                                                                  authUsername,
                                                                  authPassword,
                                                                  sourceMsisdn,
                                                                  senderMessage,
                                                                  msisdn);


                    WebRequest infoBipRequest = null;
                    string infobipURL;


                    
                        infobipURL = infobipBase + "/api/sendsms/xml";
                        infoBipRequest = WebRequest.Create(infobipURL);
                        infoBipRequest.Method = "POST";
                        infoBipRequest.ContentType = "text/xml";





                    StreamWriter writer = new StreamWriter(infoBipRequest.GetRequestStream());
                    writer.WriteLine(xmlBodyString);
                    writer.Close();



                        WebResponse infoBipResponse = infoBipRequest.GetResponse();
                        StreamReader readResponse = new StreamReader(infoBipResponse.GetResponseStream(), Encoding.ASCII);
                        string responseString = readResponse.ReadToEnd();



                    // connection success!


                        Match statusRegex = Regex.Match(responseString, @"\<status\>(.*)\<\/status\>", RegexOptions.IgnoreCase);
                        int sendResult = -100;
                        if (statusRegex.Success)
                        {
                            sendResult = Convert.ToInt32(statusRegex.Groups[1].Value);
                        }

                        int credits = -100;
                        Match creditRegex = Regex.Match(responseString, @"\<credits\>(.*)\<\/credits\>", RegexOptions.IgnoreCase);
                        if (creditRegex.Success)
                        {
                            credits = Convert.ToInt32(creditRegex.Groups[1].Value);
                        }



                        if (sendResult > 0)
                        {
                            // success

                            Console.Write("SMS has been sent...\n");

                            Console.Write(String.Format("You have {0} credits left\n", credits));
                            reportFileWrite.WriteLine(String.Format("{0} | {1} | ok | {2} | Sent", DateTime.Now.ToString("yyyy-MM-dd__HH:mm:ss"), toMsisdn, senderMessage));

                            if (!Directory.Exists(successDirPath))
                            {
                                Directory.CreateDirectory(successDirPath);
                            }

                            File.Move(full_path, successSaveFilePath);

                        }
                        else if (sendResult == -1)
                        {
                            // auth failure
                            Console.WriteLine("Auth Failure (Press enter to stop sending)");
                            // close report writer
                            reportFileWrite.Close();
                            Console.ReadLine();
                            return; // error
                        }
                        else if (sendResult == -2)
                        {

                            // data error
                            File.Move(full_path, failSaveFilePath);
                            Console.WriteLine("Data integrity failure (Press enter to continue sending the remaining)\n");

                            reportFileWrite.WriteLine(String.Format("{0} | {1} | fail | {2} | XML Error", DateTime.Now.ToString("yyyy-MM-dd__HH:mm:ss"), toMsisdn, senderMessage));

                            Console.ReadLine();



                        }
                        else if (sendResult == -3)
                        {
                            // no credit
                            Console.WriteLine("Your SMS credits are finished (Press enter to stop sending)");
                            // close report writer
                            reportFileWrite.Close();
                            Console.ReadLine();
                            return; // error
                        }
                        else if (sendResult == -4)
                        {
                            File.Move(full_path, failSaveFilePath);
                            Console.WriteLine("Mobile number not valid (Press enter to continue sending the remaining)");

                            reportFileWrite.WriteLine(String.Format("{0} | {1} | fail | {2} | Invalid mobile number", DateTime.Now.ToString("yyyy-MM-dd__HH:mm:ss"), toMsisdn, senderMessage));

                            Console.ReadLine();
                        }
                        else
                        {
                            //other
                            File.Move(full_path,failSaveFilePath);
                            Console.WriteLine("An unknown error has occured (Press enter to continue sending the remaining)\n");

                            reportFileWrite.WriteLine(String.Format("{0} | {1} | fail | {2} | Unknown error", DateTime.Now.ToString("yyyy-MM-dd__HH:mm:ss"), toMsisdn, senderMessage));

                            Console.ReadLine();
                        }


                }
                reportFileWrite.Close();
                Console.WriteLine("SMSS SMS Gateway finish");
                Console.ReadLine();
            }


        }
    }
}
