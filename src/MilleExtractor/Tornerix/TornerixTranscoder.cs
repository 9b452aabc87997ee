/*
 * Loads the PPIP transcode table from TornerixPPIPCode.json once, in the constructor, and answers
 * lookups against it by ASL code and doctor type. GetCodicePPIP returns the entry for one PPIP id,
 * and GetCodiciPPIP lists the ids that have a usable code. Failures, from a missing file to an
 * absent section, are logged and turned into a null or empty result rather than thrown.
 */
using Eu.Teltaza.MilleCommons.Beans;
using log4net;
using MilleExtractor.Tornerix.StruttureDati;
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace MilleExtractor.Tornerix
{
    public class TornerixTranscoder
    {
        /// <summary>
        /// Stays null if the file is missing, unreadable or deserializes to null; both lookups then
        /// return null or an empty list.
        /// </summary>
        private TornerixTranscode tornerixTranscode;
        private ILog logger = LogManager.GetLogger(typeof(TornerixTranscoder));
        public TornerixTranscoder()
        {
            try
            {
                // Contains matches anywhere in the path. If no MilleExtractor segment is present,
                // one is appended, giving
                // <base>\MilleExtractor\Plugin\Tornerix\StruttureDati\TornerixPPIPCode.json.
                string path = AppDomain.CurrentDomain.BaseDirectory;
                if (!path.Contains("MilleExtractor"))
                    path = Path.Combine(path, "MilleExtractor");
                path = Path.Combine(path, "Plugin\\Tornerix\\StruttureDati");
                path = Path.Combine(path, "TornerixPPIPCode.json");
                if (File.Exists(path))
                {
                    using (StreamReader sw = new StreamReader(path))
                    {
                        string fileJson = sw.ReadToEnd();
                        tornerixTranscode = JsonConvert.DeserializeObject<TornerixTranscode>(fileJson);
                        // The version is logged only at Info level, and a null deserialization
                        // result is logged as the file being missing.
                        if (logger.IsInfoEnabled && tornerixTranscode != null)
                        {
                            logger.Info($"Versione json transcode: {tornerixTranscode.Versione}");
                        }
                        else if (tornerixTranscode == null)
                        logger.Error($"------ TornerixPPIPCode.json mancante ------");
                    }
                }
                else
                    logger.Error($"------ TornerixPPIPCode.json mancante ------");
            }
            catch (Exception ex)
            {
                // Any exception here, including malformed JSON, leaves tornerixTranscode null, so
                // the instance still works and returns empty results.
                logger.Error(ex);
            }
               
              
        }
        public PPIPCodes GetCodicePPIP(string idMwPpip, string codiceASL, TipoContratto contratto)
        {
            PPIPCodes ppipCode = null;
            try
            {
                // Contracts other than Pediatra all map to "M"; only Pediatra selects "P".
                string type = "M";
                if (contratto == TipoContratto.Pediatra)
                    type = "P";
                if (tornerixTranscode != null)
                {
                    switch (codiceASL)
                    {
                        case "201":
                            ppipCode = getTranscode(tornerixTranscode.Asl201, idMwPpip, type);
                            break;
                        case "202":
                            ppipCode = getTranscode(tornerixTranscode.Asl202, idMwPpip, type);
                            break;
                        case "203":
                            ppipCode = getTranscode(tornerixTranscode.Asl203, idMwPpip, type);
                            break;
                        // The code "TST" selects the section stored under "test" in the file. ASL
                        // codes are matched exactly, so any other value, including null, is logged
                        // and gives null.
                        case "TST":
                            ppipCode = getTranscode(tornerixTranscode.test, idMwPpip, type);
                            break;
                        default:
                            logger.Error($"------ ASL non riconosciuta -----");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return ppipCode;
        }

        /// <summary>
        /// Returns the only entry when there is one, whatever its Type. With several, it returns
        /// the last entry whose Type equals tipoMedico, or null if none does. Example: an "M" entry
        /// then a "P" entry, asked for "P", gives the second.
        /// </summary>
        private PPIPCodes getTranscode(Dictionary<string, PPIPCodes[]> dictionary, string key, string tipoMedico)
        {
            PPIPCodes ppipCode = null;
            try
            {
                // A section absent from the file is a null dictionary, so ContainsKey throws; the
                // catch logs it and null is returned.
                if (dictionary.ContainsKey(key))
                {
                    var codeArray = dictionary[key];
                    if (codeArray.Length == 1)
                        ppipCode = codeArray[0];
                    else if (codeArray.Length > 1)
                    {
                        foreach (var code in codeArray)
                        {
                            if (code.Type == tipoMedico)
                                ppipCode = code;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return ppipCode;
        }

        /// <summary>
        /// Lists the keys of one ASL section that yield a non-empty Code for the given contract,
        /// using the same section and type rules as GetCodicePPIP.
        /// </summary>
        public List<string> GetCodiciPPIP(string codiceASL, TipoContratto contratto)
        {
            List<string> result = new List<string>();
            Dictionary<string, PPIPCodes[]> dictionary = null;
            string type = "M";
            if (contratto == TipoContratto.Pediatra)
                type = "P";
            try
            {
                if (tornerixTranscode != null)
                {
                    switch (codiceASL)
                    {
                        case "201":
                            dictionary = tornerixTranscode.Asl201;
                            break;
                        case "202":
                            dictionary = tornerixTranscode.Asl202;
                            break;
                        case "203":
                            dictionary = tornerixTranscode.Asl203;
                            break;
                        case "TST":
                            dictionary = tornerixTranscode.test;
                            break;
                        default:
                            logger.Error($"------ ASL non riconosciuta -----");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            if (dictionary != null)
            {
                try
                {
                    foreach (var keyvalue in dictionary)
                    {
                        // A single entry counts whatever its Type, matching getTranscode.
                        if (keyvalue.Value.Length == 1)
                        {
                            if (!string.IsNullOrEmpty(keyvalue.Value[0].Code))
                                result.Add(keyvalue.Key);
                        }
                        else if (keyvalue.Value.Length > 1)
                        {
                            foreach (var code in keyvalue.Value)
                            {
                                // A key is added once per matching entry, so if two entries share
                                // the type and both have a Code, the key appears twice.
                                if (code.Type == type && !string.IsNullOrEmpty(code.Code))
                                    result.Add(keyvalue.Key);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If an exception stops the loop, such as a null array, the keys already added
                    // are kept and returned.
                    logger.Error(ex);
                }

            }
            return result;

        }

    }
}
