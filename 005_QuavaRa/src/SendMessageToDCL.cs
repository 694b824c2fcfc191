/*
 * Turns a ';'-separated "Key=Value" command string into a binary device frame and submits it, as
 * spaced hex text, to a queue endpoint through WCF MSMQ integration. The string constructor parses
 * the text into a Hashtable and checks DeviceID, IP, Port, Message, DCLID and UserID against a
 * code table built by AddCommands, recording validation problems in HasError and ErrorMessage.
 * SendMessageToDCLQueue then frames the command through FrameMessageToDevice, FrameParameters and
 * the byte helpers, labels the message and submits it inside a TransactionScope. LogInDB records
 * the command through DataAccess. Both rely on fields the string constructor sets, so it must run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net;
using System.Text;
using System.ServiceModel.MsmqIntegration;
using System.Transactions;

namespace QuavaRa
{
    /// <summary>
    /// Helps in Sending Message to DCL 
    /// </summary>
    internal class SendMessageToDCL: IDisposable
    {
        /// <summary>
        /// Maps each command code to a label string. It is filled by AddCommands, which only the
        /// string constructor calls, and is used to validate Message and to supply the label
        /// LogInDB stores. Keys are compared case-sensitively, so "R" and "r" are separate
        /// commands.
        /// </summary>
        Hashtable commands;
        /// <summary>
        /// Holds the entire command message in hashtable
        /// </summary>
        Hashtable commandInformation;
        /// <summary>
        /// Holds error messages if any argument is invalid or any other argument is missing
        /// </summary>
        private StringBuilder errorMessage = new StringBuilder();
        /// <summary>
        /// Raw IsLiveServer app setting; AddCommands compares it with "0" to pick which label
        /// suffixes W19 to W42 receive.
        /// </summary>
        public string IsLiveServer = null;

        /// <summary>
        /// Reads the setting and calls ToString on it, so a missing key throws
        /// NullReferenceException here. This constructor does not build the code table or parse a
        /// command, so the table, the parsed Hashtable and the device fields stay unset on such an
        /// instance.
        /// </summary>
        public SendMessageToDCL()
        {
            IsLiveServer = System.Configuration.ConfigurationManager.AppSettings["IsLiveServer"].ToString();
        }
        /// <summary>
        /// Gets or Sets Error Message for the instantiated object
        /// </summary>
        public StringBuilder ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }

        /// <summary>
        /// Gets or Sets valid status of the instantiated object
        /// </summary>
        public bool HasError
        {
            get { return hasError; }
            set { hasError = value; }
        }

        /// <summary>
        /// Gets or Sets Command information for the current command
        /// </summary>
        public Hashtable CommandInformation
        {
            get { return commandInformation; }
            set { commandInformation = value; }
        }
        /// <summary>
        /// Holds the original message for the current command
        /// </summary>
        private string commandToBeSent = string.Empty;
        /// <summary>
        /// Set by failed checks in the string constructor and by a failed send; nothing in the
        /// class resets it to false apart from the public setter.
        /// </summary>
        private bool hasError = false;
        /// <summary>
        /// Parsed from the IP field with IPAddress.TryParse; it stays null when the field is
        /// missing or invalid, and SendMessageToDCLQueue calls ToString on it when building the
        /// queue label.
        /// </summary>
        public IPAddress deviceIP;
        /// <summary>
        /// Filled by int.TryParse, which leaves 0 when parsing fails.
        /// </summary>
        public int devicePortNumber = 0;
        /// <summary>
        /// Device ID exactly as given. FrameDeviceID pads it only for the frame bytes, while the
        /// queue label carries this unpadded value.
        /// </summary>
        public string deviceID = string.Empty;
        /// <summary>
        /// Full command code from Message, for example "W12". Only its first character becomes the
        /// frame's command byte, while FrameParameters switches on the whole code.
        /// </summary>
        public string commandToDevice = string.Empty;
        /// <summary>
        /// Param text, kept only for codes the constructor's switch lists. For the other codes it
        /// stays empty, and FrameParameters adds no bytes for them anyway.
        /// </summary>
        private string parametersToCommand = string.Empty;
        private string dclSystemInfor = string.Empty;
        /// <summary>
        /// Taken from UserID; appended to the queue label for "e" commands and passed to the insert
        /// in LogInDB.
        /// </summary>
        private string userID = string.Empty;
        /// <summary>
        /// Set only when FrameParameters frames an "e" command, as the third, first and second
        /// fields joined by '$'. SendMessageToDCLQueue reads it afterwards for the "e" label, so
        /// framing must happen first; it starts empty, so an OTA "e" send puts an empty segment in
        /// the label.
        /// </summary>
        private string LiveParam = string.Empty;

        /// <summary>
        /// Rebuilds the code table from scratch. The shared codes are added first, then W19 to W42
        /// (there is no W41) with one of two suffix numberings, chosen by whether IsLiveServer
        /// equals "0". Any other value, including null from a missing setting, takes the second
        /// numbering. Hashtable.Add throws ArgumentException on a repeated key, so a code belongs
        /// either in the shared list or in both branches, not in both places.
        /// </summary>
        private void AddCommands()
        {
            commands = new Hashtable();
            commands.Add("R", "SetReportInterval-001");
            commands.Add("S", "SetSpeedThreshold-002");
            commands.Add("E", "SetEnabledSensor-003");
            commands.Add("O", "Output-004");
            commands.Add("?", "UpdatePosition-005");
            commands.Add("M", "ClearMemory-006");
            commands.Add("B", "GetBoxStatus-007");
            commands.Add("C", "GetBoxSetup-008");
            commands.Add("G", "Arm-009");
            commands.Add("H", "Disarm-010");
            commands.Add("Z", "Add Geozone-011");
            commands.Add("z", "Delete Geozones-012");
            commands.Add("A", "ACK-013");
            commands.Add("K", "SetOdometer-014");
            commands.Add("Q", "GetGeoZoneIDs-015");
            commands.Add("l", "RemoteControlLearn-016");
            commands.Add("e", "SetLiveTrackParam-017");
            commands.Add("r", "SetExtendedReportInterval-018");
            commands.Add("F", "SetGeoFence-019");
            commands.Add("X", "ChangeBoxID-020");
            commands.Add("T", "BoxReset-021");
            commands.Add("OTA", "Upgrade Firmware Through OTA-022");
            // This key contains a space and has no case in either parameter switch, so it is
            // framed with no parameter bytes and with only its first character 'F' as the command
            // byte.
            commands.Add("FF DD", "Abort the Firmware Upgrade");
            commands.Add("N", "Set Fuel Level Parameter-023");
            commands.Add("J", "Get Fuel Level Parameter-024");
            commands.Add("w", "Write EEPROM-025");
            commands.Add("p", "Read EEPROM-026");
            commands.Add("n", "Set Enabled Sensor Ex-027");
            commands.Add("k", "Set External Module-028");
            commands.Add("v", "Set Device Sleep And WakeTime-030");
            commands.Add("u", "Get Device Sleep And WakeTime-031");
            commands.Add("x", "Get Extended Box Setup-032");
            commands.Add("j", "Get External Module-033");
            commands.Add("U", "Get All External Sensor Status-034");
            commands.Add("V", "Set External Sensor Parameters-035");
            commands.Add("Y", "Get Backup Battery Settings-036");
            commands.Add("y", "Set Backup Battery Settings-037");
            commands.Add("d", "Get Driver ID and Status-038");
            commands.Add("&", "Send MDT Message to Device-039");
            commands.Add("b", "Set Default Dial Number-040");
            commands.Add("f", "Get Default Dial Number-041");
            commands.Add("I", "Set Harsh Thresholds-042");
            commands.Add("P", "Get Harsh Thresholds-043");
            commands.Add("D", "Send MDT Message Table to Device-044");
            commands.Add("L", "Send MDT User Table to Device-045");
            commands.Add("a", "Delete Inbox-046");
            commands.Add("c", "Delete Outbox-047");
            commands.Add("*", "Server ACK to MDT for Outgoing message-048");
            commands.Add("o", "Set Live Track Parameters-049");
            commands.Add("s", "Live Tracking-050");
            commands.Add("q", "Get Live Track Parameters-051");
            commands.Add("i", "Set Keep Alive Frequency-052");
            commands.Add("m", "Get Keep Alive Interval-053");
            commands.Add("W1", "Get Speed Band Parameter-054");
            commands.Add("W2", "Set Speed Band Parameter-055");
            commands.Add("W3", "Update Waypoints to Garmin-056");
            commands.Add("W4", "Create Stops to Garmin-057");
            commands.Add("W5", "Update Stop Status to Garmin-058");
            commands.Add("W6", "Send Command to Garmin-059");
            commands.Add("W9", "Get DTC Codes-060");
            commands.Add("W10", "Get Idling Time-061");
            commands.Add("W11", "Set Idling Time-062");
            commands.Add("W12", "Get Vehicle Parameter-063");
            commands.Add("W13", "Set Vehicle Parameter-064");
            commands.Add("W14", "Get Odometer Offset And MAF State-065");
            commands.Add("W15", "Set Odometer Offset And MAF State-066");
            commands.Add("h", "Send MDT Form Message to Device-067");
            commands.Add("W16", "Main Battery Settings-068");
            commands.Add("W17", "Set Camera Settings-069");
            commands.Add("W18", "Get Camera Settings-070");
            commands.Add("W23", "Set Camera Settings Advanced-075");
            commands.Add("W24", "Take Picture-076");
            commands.Add("W43", "Set Extended Report Interval-095");
            commands.Add("W44", "Get Extended Report Interval-096");
            commands.Add("W45", "Set Ultrasonic Fuel Sensor Param-097");
            commands.Add("W46", "Get Ultrasonic Fuel Sensor Param-098");
            commands.Add("W47", "Get Sensor Extended Alert Time-099");
            commands.Add("W48", "Set Sensor Extended Alert Time-100");
            commands.Add("W49", "Get Info-101");
            commands.Add("W50", "Get Param-102");
            commands.Add("W51", "Set Param-103");
            commands.Add("W52", "Set Digital Output-104");
            commands.Add("W53", "Get Version-105");
            commands.Add("W54", "Get Network-106");
            commands.Add("W55", "Do Report-107");
            commands.Add("W56", "Do GPS Reset-108");
            commands.Add("W57", "Get Out-109");
            // Only W19 to W42 differ between the two branches; in both, the label with its suffix
            // is what LogInDB stores as the command.
            if (IsLiveServer == "0")
            {
                commands.Add("W19", "Set IButton Param-073");
                commands.Add("W20", "Get IButton Param-074");
                commands.Add("W21", "Get Health Status-071");
                commands.Add("W22", "SetFingerPrint-072");
                commands.Add("W25", "Get Flash Parameters-077");
                commands.Add("W26", "Get Engine Alert Parameters-078");
                commands.Add("W27", "Send Garmin Canned Message To Device-079");
                commands.Add("W28", "Auto Arrival At Stop-080");
                commands.Add("W29", "Create Route To Garmin-081");
                commands.Add("W30", "Get Advanced Geozone Ids-082");
                commands.Add("W31", "Set Seat Belt Param-083");
                commands.Add("W32", "Get Seat Belt Param-084");
                commands.Add("W33", "Get Buzzer Alert Param-085");
                commands.Add("W34", "Set Buzzer Alert Param-086");
                commands.Add("W35", "Get Params-087");
                commands.Add("W36", "Set Params-088");
                commands.Add("W37", "Add Drivers-089");
                commands.Add("W38", "Get Drivers-090");
                commands.Add("W39", "Get Student Details-091");
                commands.Add("W40", "Add Student Details-092");
                commands.Add("W42", "Assign Route-094");
            }
            else
            {
                commands.Add("W19", "Set IButton Param-072");
                commands.Add("W20", "Get IButton Param-073");
                commands.Add("W21", "Get Health Status-077");
                commands.Add("W22", "SetFingerPrint-071");
                commands.Add("W25", "Get Flash Parameters-078");
                commands.Add("W26", "Get Engine Alert Parameters-079");
                commands.Add("W27", "Send Garmin Canned Message To Device-080");
                commands.Add("W28", "Auto Arrival At Stop-081");
                commands.Add("W29", "Create Route To Garmin-082");
                commands.Add("W30", "Get Advanced Geozone Ids-083");
                commands.Add("W31", "Set Seat Belt Param-085");
                commands.Add("W32", "Get Seat Belt Param-084");
                commands.Add("W33", "Get Buzzer Alert Param-087");
                commands.Add("W34", "Set Buzzer Alert Param-086");
                commands.Add("W35", "Get Params-088");
                commands.Add("W36", "Set Params-089");
                commands.Add("W37", "Add Drivers-090");
                commands.Add("W38", "Get Drivers-091");
                commands.Add("W39", "Get Student Details-092");
                commands.Add("W40", "Add Student Details-093");
                commands.Add("W42", "Assign Route-094");
            } 
        }

        /// <summary>
        /// Parses the command message and validates its arguments
        /// </summary>
        /// <param name="dataToBeSent"></param>
        public SendMessageToDCL(string dataToBeSent)
        {
            // Runs the field checks in a fixed order. A failing check replaces errorMessage rather
            // than appending to it, so when several fields are bad only the last message remains.
            // Malformed packet text throws instead and no instance is created.
            try
            {
                // Read without ToString, so a missing key leaves null here and AddCommands falls
                // to its second numbering.
                IsLiveServer = System.Configuration.ConfigurationManager.AppSettings["IsLiveServer"];
                // Must run before the Message check below, which looks codes up in the table.
                AddCommands();
                commandToBeSent = dataToBeSent;
                // A piece without '=' or a repeated key throws inside GetDataFromPacket and leaves
                // the constructor through the rethrow at the end.
                commandInformation = GetDataFromPacket(dataToBeSent);
                //Get the Device ID 
                if (!commandInformation.Contains("DeviceID"))
                {
                    hasError = true;
                    errorMessage = new StringBuilder("No Device ID is specified");
                }
                else
                {
                    deviceID = commandInformation["DeviceID"].ToString();
                }
                //Device IP
                if (!commandInformation.Contains("IP"))
                {
                    hasError = true;
                    errorMessage = new StringBuilder("No IP for communicating with the device is specified");
                }
                else if (!IPAddress.TryParse(commandInformation["IP"].ToString(), out deviceIP))
                {
                    hasError = true;
                    errorMessage = new StringBuilder("Not a valid IP ");
                    errorMessage.Append(commandInformation["IP"].ToString());
                }
                //Device Port
                if (!commandInformation.Contains("Port"))
                {
                    hasError = true;
                    errorMessage = new StringBuilder("No Port number for communicating with the device is specified");
                }
                else if (!int.TryParse(commandInformation["Port"].ToString(), out devicePortNumber))
                {
                    hasError = true;
                    errorMessage = new StringBuilder("Invaild port for communication : ");
                    errorMessage.Append(commandInformation["Port"].ToString());
                }
                //Command to be sent
                if (!commandInformation.Contains("Message"))
                {
                    hasError = true;
                    errorMessage = new StringBuilder("No valid command is specified.");
                }
                else if (!commands.Contains(commandInformation["Message"].ToString()))
                {
                    hasError = true;
                    errorMessage = new StringBuilder("Invalid Command is specified : ");
                    errorMessage.Append(commandInformation["Message"].ToString());
                }
                //Parameters to command message
                else
                {
                    //Rule-based parameter inspection
                    commandToDevice = commandInformation["Message"].ToString();
                    // Codes listed here need a Param entry. Codes not listed, for example "?", "T"
                    // or "W50", leave parametersToCommand empty even when Param is supplied.
                    switch (commandInformation["Message"].ToString())
                    {
                        case "R":
                        case "r":
                        case "K":
                        case "S":
                        case "E":
                        case "e":
                        case "O":
                        case "F":
                        case "Z":
                        case "z":
                        case "X":
                        case "OTA":
                        case "N":
                        case "J":
                        case "w":
                        case "p":
                        case "n":
                        case "k":
                        case "U":
                        case "V":
                        case "Y":
                        case "y":
                        case "d":
                        case "&":
                        case "*":
                        case "b":
                        case "f":
                        case "I":
                        case "P":
                        case "D":
                        case "L":
                        case "a":
                        case "c":
                        case "o":
                        case "s":
                        case "q":
                        case "i":
                        case "m":
                        case "W1":
                        case "W2":
                        case "W3":
                        case "W4":
                        case "W5":
                        case "W6":
                        case "W9":
                        case "W10":
                        case "W11":
                        case "W12":
                        case "W13":
                        case "W14":
                        case "W15":
                        case "W16":
                        case "W17":
                        case "W18":
                        case "W19":
                        case "W20":
                        case "W21":
                        case "W22":
                        case "W23":
                        case "W24":
                        case "W25":
                        case "W26":
                        case "W27":
                        case "W28":
                        case "W29":
                        case "W30":
                        case "W31":
                        case "W32":
                        case "W33":
                        case "W34":
                        case "W35":
                        case "W36":
                        case "W37":
                        case "W38":
                        case "W39":
                        case "W40":
                        case "W42":
                        case "W43":
                        case "W44":
                        case "W45":
                        case "W46":
                        case "W47":
                        case "W48":
                        case "W49":
                        case "h":
                        case "v":
                            if (!commandInformation.Contains("Param"))
                            {
                                errorMessage = new StringBuilder("No parameter information for the message ");
                                errorMessage.Append(commandInformation["Message"].ToString());
                                break;
                            }
                            // Kept as text; FrameParameters parses it according to the command
                            // when the frame is built.
                            parametersToCommand = commandInformation["Param"].ToString();
                            break;
                    }
                }
                // These checks run even when Message is missing. The Hashtable then returns null
                // for the absent key and StringBuilder.Append adds nothing for null, so the
                // message ends after the colon.
                if (!commandInformation.Contains("DCLID"))
                {
                    hasError = true;
                    errorMessage = new StringBuilder("No DCL information is provided : ");
                    errorMessage.Append(commandInformation["Message"]);
                }
                else
                {
                    dclSystemInfor = commandInformation["DCLID"].ToString();
                }
                if (!commandInformation.Contains("UserID"))
                {
                    hasError = true;
                    errorMessage = new StringBuilder("Invalid Command is specified : ");
                    errorMessage.Append(commandInformation["Message"]);
                }
                else
                {
                    userID = commandInformation["UserID"].ToString();
                }
            }
            catch
            {
                // The bare throw rethrows the exception with its stack trace intact; the catch
                // adds no handling of its own.
                throw;
            }
        }

        /// <summary>
        /// Gets the information about the command message
        /// </summary>
        /// <param name="dataToBeSent"></param>
        /// <returns></returns>
        private Hashtable GetDataFromPacket(string dataToBeSent)
        {
            // Splits on ';' and drops empty pieces, then cuts each piece at its first '=' into key
            // and value, so a value may itself contain '='. "DeviceID=12;Message=S;Param=80;"
            // yields DeviceID to "12", Message to "S" and Param to "80". A piece with no '=' makes
            // IndexOf return -1 and Substring throw ArgumentOutOfRangeException, a repeated key
            // makes Hashtable.Add throw ArgumentException, and keys keep any surrounding spaces
            // because nothing trims them.
            Hashtable commandInformation = new Hashtable();
            try
            {
                string[] commandContents;
                commandContents = dataToBeSent.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string eachArgument in commandContents)
                {
                    commandInformation.Add(eachArgument.Substring(0, eachArgument.IndexOf("=")), eachArgument.Substring(eachArgument.IndexOf("=") + 1));
                }
            }
            catch
            {
                throw;
            }
            return commandInformation;
        }

       //WCF to the queue and the DCL service gets the message to send it to the device .
        public void SendMessageToDCLQueue(log4net.ILog log, string dataToBeSent,int sequenceNo,bool isOTAResponse,int otaSeq,string commandType,int otaBlock)
        {
            // Needs an instance from the string constructor. Non-OTA sends build the frame from
            // deviceID, commandToDevice and parametersToCommand, and every label needs deviceIP.
            // An exception from framing, client creation or submission is caught below and turned
            // into hasError and errorMessage, so callers must check HasError after the call.
            // sequenceNo is used only in the log line.
            try
            {
                // For these W codes the string that is logged (and, for OTA, sent) has
                // "Message=W12" rewritten to "Message=W". W19, W20, W39, W40, W42 and W49 are not
                // listed and keep their full code. Framing uses commandToDevice, which this
                // rewrite does not change.
                if (commandToDevice.ToString() == "W1" || commandToDevice.ToString() == "W2" || commandToDevice.ToString() == "W3" || commandToDevice.ToString() == "W4" || commandToDevice.ToString() == "W5" || commandToDevice.ToString() == "W6" || commandToDevice.ToString() == "W9" || commandToDevice.ToString() == "W10" || commandToDevice.ToString() == "W11" || commandToDevice.ToString() == "W12" || commandToDevice.ToString() == "W13" || commandToDevice.ToString() == "W14" || commandToDevice.ToString() == "W15" || commandToDevice.ToString() == "W16" || commandToDevice.ToString() == "W17" || commandToDevice.ToString() == "W18" || commandToDevice.ToString() == "W21" || commandToDevice.ToString() == "W22" || commandToDevice.ToString() == "W23" || commandToDevice.ToString() == "W24" || commandToDevice.ToString() == "W25" || commandToDevice.ToString() == "W26" || commandToDevice.ToString() == "W27" || commandToDevice.ToString() == "W28" || commandToDevice.ToString() == "W29" || commandToDevice.ToString() == "W30" || commandToDevice.ToString() == "W31" || commandToDevice.ToString() == "W32" || commandToDevice.ToString() == "W33" || commandToDevice.ToString() == "W34" || commandToDevice.ToString() == "W35" || commandToDevice.ToString() == "W36" || commandToDevice.ToString() == "W37" || commandToDevice.ToString() == "W38" || commandToDevice.ToString() == "W43" || commandToDevice.ToString() == "W44" || commandToDevice.ToString() == "W45" || commandToDevice.ToString() == "W46" || commandToDevice.ToString() == "W47" || commandToDevice.ToString() == "W48")
                {
                    dataToBeSent = dataToBeSent.ToString().Replace("Message=" + commandToDevice.ToString(), "Message=W");
                }
                log.InfoFormat("Data to be sent = " + dataToBeSent.ToString() + " Device Id = " + deviceID.ToString() + " Command to device = " + commandToDevice.ToString() + " Parameters to command = " + parametersToCommand.ToString());
                // For OTA responses the caller's string is used as the payload as-is and no frame
                // is built; otherwise the full frame comes back as spaced hex text. This runs
                // before the label is built because framing an "e" command is what sets LiveParam.
                StringBuilder commandTobesentInHex = isOTAResponse ? new StringBuilder(dataToBeSent) : FrameMessageToDevice(deviceID, commandToDevice, parametersToCommand, log); 
                
                string[] splitValue = dataToBeSent.Split(new char[] {'=', ';' });
                MessageProcessorClient dclMessageProcessorClient = new MessageProcessorClient("DCLMSMQEndPoint");
                // The queue message body is the hex text, such as "AA BB CC", not raw bytes.
                MsmqMessage<string> transactionalMessage = new MsmqMessage<string>(commandTobesentInHex.ToString());
                // The label joins routing data with '$': device ID, IP, port and code, for example
                // "123$ip$5000$S" for ID "123", port 5000 and command "S". For "e", LiveParam
                // (three '$'-separated parts once framed) and userID follow, giving eight segments
                // in total.
                if (commandToDevice == "e")
                {
                    transactionalMessage.Label = deviceID + "$" + deviceIP.ToString() + "$" + devicePortNumber + "$" + commandToDevice + "$" + (LiveParam == null ? "0" : LiveParam) + "$" + (userID == null ? "0" : userID);
                }
                else
                {
                    transactionalMessage.Label = deviceID + "$" + deviceIP.ToString() + "$" + devicePortNumber + "$" + commandToDevice;                    
                }
                // Required joins an ambient transaction if one exists and starts a new one
                // otherwise. Complete is reached only when SubmitStringMessage returns, so a throw
                // disposes the scope without completing it and this scope does not commit the
                // submission.
                using (TransactionScope transScope = new TransactionScope(TransactionScopeOption.Required))
                {
                    dclMessageProcessorClient.SubmitStringMessage(transactionalMessage);
                    transScope.Complete();
                }
                // Reached only after a successful submit; an exception jumps straight to the
                // catch.
                dclMessageProcessorClient.Close();
               
                // Normal sends log the sequence number together with the possibly rewritten
                // string, while OTA sends log a formatted line instead.
                if (!isOTAResponse)
                {
                    log.Info("Command Sent : SeqNo=" + sequenceNo.ToString() + ";" + dataToBeSent);
                }
                else
                {
                    // RET is the byte count of the spaced hex payload. Each byte takes two digits
                    // plus a separator except the last, so (length + 1) / 3 gives 3 for "AA BB
                    // CC", whose length is 8. Placeholder {5} is empty when otaBlock is 0.
                    log.InfoFormat("OTAProcessInfo.SendPacket[{4},{5}] -> destIP[{0}] destPort[{1}] payload[<{2}>] RET[{3}]", deviceIP, devicePortNumber, dataToBeSent, (int)(dataToBeSent.Length + 1) / 3,commandType, otaBlock == 0 ? "":otaBlock.ToString());
                } 
            }
            catch (Exception ex)
            {
                // Errors end here instead of propagating, and the queue error text replaces any
                // earlier validation message.
                log.Error("Error In instantiating the queue : " + ex.Message);
                hasError = true;
                errorMessage = new StringBuilder("Error In instantiating the queue : " + ex.Message);
            }
               
        }

        /// <summary>
        /// Frames the message to device with the prescribed format
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="command"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public StringBuilder FrameMessageToDevice(string deviceID, string command, string parameters, log4net.ILog log)
        {
            // Builds the frame in a fixed order: '[', the command byte, the device ID digits and
            // the parameter bytes. It then inserts the length at index 1, appends the checksum and
            // closes with ']'. Only command[0] is sent, so "W12" goes out as 'W', and any
            // subcommand travels in the parameter bytes.
            List<byte> values = new List<byte>();
            String[] strParam = new string[] { };
            if (!command.Equals("A"))
            {
                log.Info("Start Packet");
                //Start byte
                values.Add(Convert.ToByte('['));
                log.Info("Command Code");
                values.Add(Convert.ToByte(command[0]));
                log.Info("Device Id Framing");
                values.AddRange(FrameDeviceID(deviceID));
                log.Info("Parameter Framing");
                values.AddRange(FrameParameters(command, parameters,log));
                log.Info("Data Count : " + values.Count.ToString());
                // Count + 3 also counts the length byte, checksum and ']' that are still to come,
                // so the value is the whole frame length. For "S", ID "123" and Param "80", the
                // '[', 'S', six ID bytes and one parameter byte make 9, so 12 is inserted and the
                // finished frame is 12 bytes. Convert.ToByte throws OverflowException once the
                // total would exceed 255.
                values.Insert(1, Convert.ToByte(values.Count + 3));
                log.Info("Checksum");
                // Computed after the length insert and before ']', so it covers the length,
                // command, ID and parameters but not the start byte.
                values.Add(GetChecksum(values));
                log.Info("End Packet");
                values.Add(Convert.ToByte(']'));
             }
            else
            {
                // "A" uses a fixed five-byte frame that ignores deviceID and parameters, and no
                // checksum is computed for it.
                values.AddRange(new byte[] {(byte)0x5B, (byte)0x05, (byte)0x41, (byte)0x44, (byte)0x5D});
            }
            // The returned hex text is what SendMessageToDCLQueue puts in the queue message body.
            return FrameMessageInHex(deviceID,log,values.ToArray());
        }

        /// <summary>
        /// Frames the device id in a prescribed format
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        private byte[] FrameDeviceID(string deviceID)
        {
            // IDs shorter than six characters get leading '0's, so "123" becomes the ASCII bytes
            // of "000123". Longer IDs are not truncated and lengthen the frame.
            return Encoding.ASCII.GetBytes(deviceID.PadLeft(6, '0'));
        }

        /// <summary>
        /// Frames the parameters in the prescribed format
        /// </summary>
        /// <returns></returns>
        private List<byte> FrameParameters(string command, string parameters, log4net.ILog log)
        {
            // Switches on the full command code and returns its parameter bytes. Codes with no
            // case, such as "W39" or "W50", and the empty cases below add nothing. A field passed
            // to Convert.ToByte must be a decimal from 0 to 255, otherwise FormatException or
            // OverflowException is thrown, which SendMessageToDCLQueue catches. Multi-byte numbers
            // use GetReverseData (least significant byte first) or GetByteData (most significant
            // first).
            List<byte> returnParameters = new List<byte>();
            String[] strParam = new string[] { };
            switch (command)
            {
                case "R"://Set Report Interval
                    strParam = parameters.Split(new char[] {':', ','});
                    // When splitting gives more than one piece, the first value becomes 2 bytes
                    // followed by a constant 0x80 from "128". Otherwise the value becomes 3 bytes,
                    // so "300" alone gives 2C 01 00.
                    if (strParam.Length > 1)
                    {
                        returnParameters.AddRange(GetReverseData(strParam[0], 4, false, 0));
                        returnParameters.AddRange(GetReverseData("128", 2, false, 0));
                    }
                    else
                        returnParameters.AddRange(GetReverseData(strParam[0], 6, false, 0));
                    break;
                // The whole parameter is one value sent as 3 bytes, least significant first.
                case "K":
                    returnParameters.AddRange(GetReverseData(parameters, 6, false, 0));
                    break;
                case "r":
                    // Only positions 1, 3 and 5 of the ':'/',' split are read, becoming 3 bytes,
                    // one byte and 2 bytes.
                    strParam = parameters.Split(new char[] { ':', ',' });
                    returnParameters.AddRange(GetReverseData(strParam[1], 6, false, 0));
                    //Alert Sensor Mask
                    returnParameters.Add(Convert.ToByte(strParam[3]));
                    returnParameters.AddRange(GetReverseData(strParam[5], 4, false, 0));
                    break;
                case "S":
                    // A single decimal byte from 0 to 255.
                    returnParameters.Add(Convert.ToByte(parameters));
                    break;
                case "E":
                    // The comma-separated bits are joined and read as binary: "1,0,1,1" becomes
                    // "1011", which is 11. More than eight bits overflow the byte.
                    returnParameters.Add(Convert.ToByte(String.Join("", parameters.Split(new char[] { ',' })), 2));
                    break;
                case "O":
                    // Sent as characters rather than numbers: "1,0" becomes the ASCII bytes of
                    // "10".
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(parameters.Replace(",", "")));
                    break;
                case "X":
                    // Padded to 20 characters with leading '0's; longer values keep their full
                    // length.
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(parameters.PadLeft(20, '0')));
                    break;
                // These codes carry no parameter bytes.
                case "?":
                case "M":
                case "B":
                case "C":
                case "G":
                case "H":
                case "A":
                case "Q":
                case "l":
                case "T":
                case "J":
                case "u":
                case "x":
                case "U":
                case "Y":
                case "d":
                case "j":
                case "f":
                case "P":
                case "a":
                case "q":
                case "m":
                case "c":
                    break;
                case "e":
                    // "30,5,2" yields 0x1E, 5 and 1, because any positive third value is sent as
                    // 1. LiveParam becomes "2$30$5" and keeps the third value as typed for the
                    // queue label. The first value is padded to only two hex digits, so it must
                    // fit in one byte.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.AddRange(GetReverseData(strParam[0], 2, false, 0));
                    returnParameters.Add(Convert.ToByte(strParam[1]));
                    if(Convert.ToInt16(strParam[2])>0)
                        returnParameters.Add(Convert.ToByte(1));
                    else
                        returnParameters.Add(Convert.ToByte(strParam[2]));
                    LiveParam = strParam[2] + "$" + strParam[0] + "$" + strParam[1];
                    break;
                case "F":
                    returnParameters.AddRange(GetReverseData(parameters, 4, false, 0));
                    break;
                case "Z":
                    {
                        // Index 1 becomes 2 bytes, least significant first. The next byte is six
                        // zero bits followed by the last and second-to-last fields as single bits,
                        // so "1" and "0" give "00000010", which is 2.
                        strParam = parameters.Split(new char[] { ':', ',' });
                        returnParameters.AddRange(GetReverseData(strParam[1], 4, false, 0));
                        String strseat = "000000";
                        strseat=strseat + (strParam[strParam.Length-1].ToString());
                        strseat=strseat + (strParam[strParam.Length-2].ToString());
                        returnParameters.Add(Convert.ToByte(strseat, 2));
                        // A second binary byte is formed from the fourth- and fifth-from-last
                        // bits, four bits for the first hex digit of strParam[3] and the rest of
                        // strParam[3]. With "1", "0" and "A01" this gives "10" + "1010" + "01" =
                        // "10101001", which is 169, so these parts must add up to exactly eight
                        // binary digits.
                        string strMode = string.Concat(strParam[strParam.Length - 4].ToString(), strParam[strParam.Length - 5].ToString());//Mode=c2
                        strMode += ToBitArray(Convert.ToInt32(strParam[3][0].ToString(), 16), 4);//1010
                        strMode += strParam[3].Substring(1);//01
                        returnParameters.Add(Convert.ToByte(strMode, 2));
                        if (strParam[strParam.Length - 1].ToString() == "ZS")
                        {
                            if (strParam[3][0].ToString() == "1")
                            {
                                for (int i = 5; i < strParam.Length - 7; i += 2)
                                {
                                    returnParameters.AddRange(FrameLatOrLon(strParam[i]));
                                }
                                returnParameters.AddRange(GetByteData(strParam[strParam.Length - 8], 4, false, 0,false));
                            }
                            else
                            {
                                for (int i = 5; i < strParam.Length - 5; i += 2)
                                {
                                    returnParameters.AddRange(FrameLatOrLon(strParam[i]));
                                }
                            }

                            //from the zs string
                            returnParameters.Add(Convert.ToByte(strParam[strParam.Length - 5]));
                            //Arming Mode
                            returnParameters.Add(Convert.ToByte(strParam[strParam.Length - 1]));
                        }
                        else
                        {
                            // When strParam[3] starts with '1', coordinates at odd indexes from 5
                            // are framed and then the field eight from the end is written as 2
                            // bytes, most significant first. Otherwise the coordinate loop runs
                            // two positions further.
                            if (strParam[3][0].ToString() == "1")
                            {
                                for (int i = 5; i < strParam.Length - 8; i += 2)
                                {
                                    returnParameters.AddRange(FrameLatOrLon(strParam[i]));
                                }
                                returnParameters.AddRange(GetByteData(strParam[strParam.Length - 8], 4, false, 0,false));
                            }
                            else
                            {
                                for (int i = 5; i < strParam.Length - 6; i += 2)
                                {
                                    returnParameters.AddRange(FrameLatOrLon(strParam[i]));
                                }
                            }                            
                            // In both layouts the field six from the end is one byte and the field
                            // three from the end is 2 bytes, most significant first.
                            returnParameters.Add(Convert.ToByte(strParam[strParam.Length - 6]));
                            //Zone Name
                            returnParameters.AddRange(GetByteData(strParam[strParam.Length - 3], 4, false, 0,false));
                        }
                    }
                    break;
                case "z":
                    // Each comma-separated ID becomes 2 bytes, least significant first: "5,300"
                    // gives 05 00 2C 01.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < strParam.Length; i++)
                    {
                        returnParameters.AddRange(GetReverseData(strParam[i], 4, false, 0));
                    }
                    break;
                
                case "N":
                    // The first value becomes 3 bytes, least significant first, followed by three
                    // single bytes.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.AddRange(GetReverseData(strParam[0], 6, false, 0));
                    returnParameters.Add(Convert.ToByte(strParam[1]));
                    returnParameters.Add(Convert.ToByte(strParam[2]));
                    returnParameters.Add(Convert.ToByte(strParam[3]));
                    break;
                case "n":
                    // Before ':' the comma-separated bits form one binary byte, then two zero
                    // bytes follow, then the part after ':' is read as binary: "1,0,1:11" gives 5,
                    // 0, 0 and 3.
                    strParam = parameters.Split(new char[] { ':' });
                    returnParameters.Add(Convert.ToByte(String.Join("", strParam[0].Split(new char[] { ',' })), 2));
                    returnParameters.Add(0);
                    returnParameters.Add(0);
                    returnParameters.Add(Convert.ToByte(strParam[1], 2));
                    break;
                case "k":
                    // A single decimal byte.
                    returnParameters.Add(Convert.ToByte(parameters));
                    break;
                case "v":
                    // Four single bytes in field order; extra fields are ignored.
                    strParam = parameters.Split(new char[] { ',' });                   
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.Add(Convert.ToByte(strParam[1]));
                    returnParameters.Add(Convert.ToByte(strParam[2]));                    
                    returnParameters.Add(Convert.ToByte(strParam[3]));                    
                    break;
                case "w":
                case "p":
                    // Each field is a hex byte, and commas and spaces both separate fields, so
                    // "0A,FF 01" gives 0A FF 01. An empty field, for example from a trailing
                    // comma, makes Convert.ToByte throw.
                    strParam = parameters.Split(new char[] { ',' });
                    String data = String.Join(" ", strParam);
                    String[] splitParam = data.Split(new char[] { ' ' });
                    foreach (String singleParam in splitParam)
                    {
                        returnParameters.Add(Convert.ToByte(singleParam, 16));
                    }
                    break;
                case "y":
                    returnParameters.Add(Convert.ToByte(parameters));
                    break;
                case "V":
                    // The first '|'-separated piece is a record count. Each following piece holds
                    // five comma fields written as a byte, 3 bytes least significant first, then
                    // three bytes. A count above the number of pieces throws
                    // IndexOutOfRangeException, and extra pieces beyond the count are ignored.
                    strParam = parameters.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    int Count = Convert.ToInt32(strParam[0]);
                    for (int i = 1; i <= Count; i++)
                    {
                        String[] splitParamCont = strParam[i].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        returnParameters.Add(Convert.ToByte(splitParamCont[0]));
                        returnParameters.AddRange(GetReverseData(splitParamCont[1], 6, false, 0));
                        returnParameters.Add(Convert.ToByte(splitParamCont[2]));
                        returnParameters.Add(Convert.ToByte(splitParamCont[3]));
                        returnParameters.Add(Convert.ToByte(splitParamCont[4]));
                    }
                    break;
                case "D":
                    // The first three fields and any from the fifth onward are sent as ASCII
                    // characters, while the fourth is one numeric byte. "12,A,3,7,x" gives '1',
                    // '2', 'A', '3', 7 and 'x'.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[0]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[1]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[2]));
                    returnParameters.Add(Convert.ToByte(strParam[3]));
                    for (int i = 4; i < strParam.Length; i++)
                    {
                        returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[i]));
                    }
                    break;
                case "L":
                    // Same layout as the D case above.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[0]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[1]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[2]));
                    returnParameters.Add(Convert.ToByte(strParam[3]));
                    for (int i = 4; i < strParam.Length; i++)
                    {
                        returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[i]));
                    }
                    break;
                case "&":
                    // Fields 0 to 3 and field 5 go out as ASCII. Field 4 is ASCII padded with zero
                    // bytes to at least two bytes, field 6 is one numeric byte, and field 7 is
                    // added only when field 3 is exactly "0".
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[0]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[1]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[2]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[3]));
                    List<byte> mobileNumber = new List<byte>();
                    mobileNumber.AddRange(Encoding.ASCII.GetBytes(strParam[4]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[4]));
                    // mobileNumber only tracks how many padding zeros are still needed: "5" gets
                    // one zero byte, while "55" or longer gets none.
                    for (int i = 0; mobileNumber.Count < 2; i++)
                    {
                        mobileNumber.Add(Convert.ToByte(0));
                        returnParameters.Add(Convert.ToByte(0));
                    }
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[5]));
                    returnParameters.Add(Convert.ToByte(strParam[6]));
                    if (strParam[3] == "0")
                    {
                        returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[7]));
                    }
                    break;
                case "*":
                    // Field 2 is ASCII padded with zero bytes to at least four bytes, so "12"
                    // becomes '1', '2', 0, 0. Fields 3 to 8 are single numeric bytes, so nine
                    // fields are required.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[0]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[1]));
                    List<byte> txnId = new List<byte>();
                    txnId.AddRange(Encoding.ASCII.GetBytes(strParam[2]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[2]));
                    for (int i = 0; txnId.Count < 4; i++)
                    {
                        txnId.Add(Convert.ToByte(0));
                        returnParameters.Add(Convert.ToByte(0));
                    }
                    returnParameters.Add(Convert.ToByte(strParam[3]));
                    returnParameters.Add(Convert.ToByte(strParam[4]));
                    returnParameters.Add(Convert.ToByte(strParam[5]));
                    returnParameters.Add(Convert.ToByte(strParam[6]));
                    returnParameters.Add(Convert.ToByte(strParam[7]));
                    returnParameters.Add(Convert.ToByte(strParam[8]));
                    break;
                case "b":
                    // The number is sent as ASCII wrapped in '|' characters on both sides.
                    returnParameters.AddRange(Encoding.ASCII.GetBytes("|"));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(parameters));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes("|"));
                    break;
                case "I":
                    // Six single bytes; fewer than six fields throws IndexOutOfRangeException.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.Add(Convert.ToByte(strParam[1]));
                    returnParameters.Add(Convert.ToByte(strParam[2]));
                    returnParameters.Add(Convert.ToByte(strParam[3]));
                    returnParameters.Add(Convert.ToByte(strParam[4]));
                    returnParameters.Add(Convert.ToByte(strParam[5]));
                    break;
                case "W1":
                    // Only the first field is sent as one byte; extra fields are ignored.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W2":
                    // Every field becomes one byte, so the byte count follows the field count.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < strParam.Length; i++)
                    {
                        returnParameters.Add(Convert.ToByte(strParam[i]));
                    }
                    break;
                case "W3":
                    // Every W code shares the 'W' command byte, so W3 to W6 put their own sub-code
                    // first. After splitting on ':' and ',', only odd positions are read. Field 1
                    // is sent as ASCII and is also read as a number: when it is 1 the extra
                    // waypoint fields follow. The frame ends with six UTC time bytes.
                    strParam = parameters.Split(new char[] { ':', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add((byte)0x03);
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[1]));
                    returnParameters.Add((byte)0);
                    returnParameters.AddRange(GetByteData(strParam[3], 4, false, 0, false));
                    if (Convert.ToInt16(strParam[1]) == 1)
                    {
                        returnParameters.AddRange(GetByteData(strParam[5], 4, false, 0, false));
                        returnParameters.AddRange(FrameLatOrLon(strParam[7]));
                        returnParameters.AddRange(FrameLatOrLon(strParam[9]));
                        returnParameters.Add(Convert.ToByte( strParam[11]));
                        returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[13]));
                        returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[15]));
                    }
                    // Six bytes from separate UtcNow reads: day, month, the last two digits of the
                    // year, hour, minute and second, each as its numeric value rather than its
                    // characters.
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Day.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Month.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Year.ToString().Substring(2, 2)));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Hour.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Minute.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Second.ToString()));
                    break;
                case "W4":
                    // Like W3, but with a fixed 0xFE byte and field 3 as 3 bytes, most significant
                    // first. Action 1 adds a coordinate pair and an ASCII name before the time
                    // bytes.
                    strParam = parameters.Split(new char[] { ':', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add((byte)0x04);
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[1]));
                    returnParameters.Add((byte)0);
                    returnParameters.Add(Convert.ToByte(0xfe));//254
                    returnParameters.AddRange(GetByteData(strParam[3], 6, false, 0, false));
                    if (Convert.ToInt16(strParam[1]) == 1)
                    {
                        returnParameters.AddRange(FrameLatOrLon(strParam[5]));
                        returnParameters.AddRange(FrameLatOrLon(strParam[7]));
                        returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[9]));
                    }
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Day.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Month.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Year.ToString().Substring(2, 2)));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Hour.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Minute.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Second.ToString()));
                    break;
                case "W5":

                    // Field 3 becomes 4 bytes and field 1 becomes 2 bytes, both most significant
                    // first, then a constant FF FF from "65535" and the time bytes.
                    strParam = parameters.Split(new char[] { ':', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add((byte)0x05);
                    returnParameters.AddRange(GetByteData(strParam[3], 8, false, 0, false));
                    returnParameters.AddRange(GetByteData(strParam[1], 4, false, 0, false));
                    returnParameters.AddRange(GetByteData("65535", 4, false, 0, false));

                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Day.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Month.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Year.ToString().Substring(2, 2)));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Hour.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Minute.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Second.ToString()));
                    break;
                case "W6":
                    // Reads field 0, an even position unlike W3 to W5, as 2 bytes most significant
                    // first, then the time bytes.
                    strParam = parameters.Split(new char[] { ':', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add((byte)0x06);
                    returnParameters.AddRange(GetByteData(strParam[0], 4, false, 0, false));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Day.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Month.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Year.ToString().Substring(2, 2)));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Hour.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Minute.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Second.ToString()));
                    break;
                case "W9":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W10":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W11":
                    // The first field is one byte; each following field is 2 bytes, least
                    // significant first.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    for (int i = 1; i < strParam.Length; i++)
                    {
                        returnParameters.AddRange(GetReverseData(strParam[i], 4, false, 0));
                    }
                    break;
                case "W12":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W13":
                    // Alternates single bytes with 2-byte values, least significant first, across
                    // five fields.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.AddRange(GetReverseData(strParam[1], 4, false, 0));
                    returnParameters.Add(Convert.ToByte(strParam[2]));
                    returnParameters.AddRange(GetReverseData(strParam[3], 4, false, 0));
                    returnParameters.Add(Convert.ToByte(strParam[4]));
                    break;
                case "W14":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W15":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < strParam.Length; i++)
                    {
                        returnParameters.Add(Convert.ToByte(strParam[i]));
                    }
                    break;
                case "W16":
                    // The second field's first character is sent as its character code, so 'S'
                    // becomes 83. Only when that field is exactly "S" do two more bytes follow.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.Add(Convert.ToByte(strParam[1][0]));
                    if (strParam[1].ToString() == "S")
                    {
                        returnParameters.Add(Convert.ToByte(strParam[2]));
                        returnParameters.Add(Convert.ToByte(strParam[3]));
                    }
                    break;
                case "W17":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.Add(Convert.ToByte(strParam[1]));
                    returnParameters.Add(Convert.ToByte(strParam[2]));
                    returnParameters.Add(Convert.ToByte(strParam[3]));
                    returnParameters.Add(Convert.ToByte(strParam[4]));
                    break;
                case "W18":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W19":
                    // One byte followed by two 2-byte values, least significant first.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.AddRange(GetReverseData(strParam[1], 4, false, 0));
                    returnParameters.AddRange(GetReverseData(strParam[2], 4, false, 0));
                    break;
                case "W20":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W21":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W22":
                    // The third field is 2 bytes with zeros padded on the right of the hex digits,
                    // so "300" becomes "12C0", which is sent as 12 C0.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.Add(Convert.ToByte(strParam[1]));
                    returnParameters.AddRange(GetByteData(strParam[2], 4, false, 0, true));
                    break;
                case "W23":
                    {
                        // Fields 3 to 10 are bits packed with field 10 first, so field 3 is the
                        // least significant bit; fields 11 and 12 form a second byte with field 12
                        // as the higher bit. Each bit field must be '0' or '1'. With field 3 set
                        // to 1 and fields 4 to 10 set to 0, the first packed byte is 1.
                        strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        string firstBits = String.Concat(new string[] { strParam[10], strParam[9], strParam[8], strParam[7], strParam[6], strParam[5], strParam[4], strParam[3] });
                        string secondBits = String.Concat(strParam[12], strParam[11]);
                        returnParameters.Add(Convert.ToByte(strParam[0]));
                        returnParameters.Add(Convert.ToByte(strParam[1]));
                        returnParameters.Add(Convert.ToByte(strParam[2]));
                        returnParameters.Add(Convert.ToByte(firstBits, 2));
                        returnParameters.Add(Convert.ToByte(secondBits, 2));
                        returnParameters.Add(Convert.ToByte(strParam[13]));
                        returnParameters.Add(Convert.ToByte(strParam[14]));
                        returnParameters.Add(Convert.ToByte(strParam[15]));
                        returnParameters.Add(Convert.ToByte(strParam[16]));
                        returnParameters.Add(Convert.ToByte(strParam[17]));
                    }
                    break;
                case "W24":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.Add(Convert.ToByte(strParam[1]));
                    returnParameters.Add(Convert.ToByte(strParam[2]));
                    break;
                case "W25":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W26":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W27":
                    // Field 0 is one byte; every later field is appended as ASCII text in order,
                    // with no separators between fields.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[1]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[2]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[3]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[4]));
                    for (int i = 5; i < strParam.Length; i++)
                    {
                        returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[i]));
                    }
                    break;
                case "W28":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // One byte followed by two 4-byte values, least significant first.
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.AddRange(GetReverseData(strParam[1], 8, false, 0));
                    returnParameters.AddRange(GetReverseData(strParam[2], 8, false, 0));
                    break;
                case "W29":
                    // Field 1 is sent as ASCII and selects the layout. With 1, five-field stops
                    // are read from index 3 (latitude, longitude, a byte, a 3-byte ID most
                    // significant first, an ASCII name); with 2, two-field pairs are read (a byte
                    // and a 3-byte ID). An incomplete final group throws IndexOutOfRangeException.
                    strParam = parameters.Split(new char[] { ':', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    log.InfoFormat("Parameter Splitup finished", new object[0]);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    log.InfoFormat("Command Id Successfully added ==> Command ID : " + strParam[0].ToString(), new object[0]);
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[1]));
                    log.InfoFormat("Action Successfully added ==> Action ID : " + strParam[1].ToString(), new object[0]);
                    returnParameters.Add(Convert.ToByte(strParam[2]));
                    log.InfoFormat("Stop Count Successfully added ==> Stop Count : " + strParam[2].ToString(), new object[0]);
                    if (Convert.ToInt16(strParam[1]) == 1)
                    {
                        for (int i = 3; i < strParam.Length; i += 5)
                        {
                            returnParameters.AddRange(FrameLatOrLon(strParam[i]));
                            log.InfoFormat("Latitude Successfully added ==> Latitude : " + strParam[i].ToString(), new object[0]);
                            returnParameters.AddRange(FrameLatOrLon(strParam[i + 1]));
                            log.InfoFormat("Longitude Successfully added ==> Longitude : " + strParam[i + 1].ToString(), new object[0]);
                            returnParameters.Add(Convert.ToByte(strParam[i + 2]));
                            log.InfoFormat("Route Id Successfully added ==> Route Id : " + strParam[i + 2].ToString(), new object[0]);
                            returnParameters.AddRange(GetByteData(strParam[i + 3], 6, false, 0, false));
                            log.InfoFormat("Stop Id Successfully added ==> Stop Id : " + strParam[i + 3].ToString(), new object[0]);
                            returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[i + 4]));
                            log.InfoFormat("Stop Name Successfully added ==> Stop Name : " + strParam[i + 4].ToString(), new object[0]);
                        }
                    }
                    else if (Convert.ToInt16(strParam[1]) == 2)
                    {
                        for (int i = 3; i < strParam.Length; i += 2)
                        {
                            returnParameters.Add(Convert.ToByte(strParam[i]));
                            returnParameters.AddRange(GetByteData(strParam[i + 1], 6, false, 0, false));
                        }
                    }
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Day.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Month.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Year.ToString().Substring(2, 2)));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Hour.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Minute.ToString()));
                    returnParameters.Add(Convert.ToByte(DateTime.UtcNow.Second.ToString()));
                    break;
                case "W30":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W31":
                    {
                        log.InfoFormat("Set Seat Belt Param W31", new object[0]);
                        // Exactly four bytes are sent, and the log line reads the same four fields
                        // first.
                        strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        log.InfoFormat("set seat belt Parameter" + strParam[0].ToString() + "," + strParam[1].ToString() + "," + strParam[2].ToString() + "," + strParam[3].ToString(), new object[0]);
                        returnParameters.Add(Convert.ToByte(strParam[0]));
                        returnParameters.Add(Convert.ToByte(strParam[1]));
                        returnParameters.Add(Convert.ToByte(strParam[2]));
                        returnParameters.Add(Convert.ToByte(strParam[3]));
                    }
                    break;
                case "W32":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    log.InfoFormat("Get Seat Belt Param W32" + strParam[0].ToString(), new object[0]);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W33":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    log.InfoFormat("Get Buzzer Alert Param W33" + strParam[0].ToString(), new object[0]);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W34":
                    {
                        log.InfoFormat("Set Buzzer Alert Param W34", new object[0]);
                        strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        log.InfoFormat("set Buzzer Alert Param" + strParam[0].ToString() + "," + strParam[1].ToString() + "," + strParam[2].ToString() + "," + strParam[3].ToString() + "," + strParam[4].ToString(), new object[0]);
                        returnParameters.Add(Convert.ToByte(strParam[0]));
                        returnParameters.Add(Convert.ToByte(strParam[1]));
                        returnParameters.Add(Convert.ToByte(strParam[2]));
                        returnParameters.Add(Convert.ToByte(strParam[3]));
                        returnParameters.Add(Convert.ToByte(strParam[4]));
                    }
                    break;
                case "W35":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W36":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < strParam.Length; i++)
                    {
                        returnParameters.Add(Convert.ToByte(strParam[i]));
                    }
                    break;
                case "W37":
                    // The first three fields are numeric bytes. Every later field becomes FF FF
                    // followed by its hex pairs, so "0A1B" gives FF FF 0A 1B; an odd-length field
                    // makes Substring throw.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < strParam.Length; i++)
                    {
                        //Driver1CardID
                        if (i > 2)
                        {
                            returnParameters.Add(Convert.ToByte(255));
                            returnParameters.Add(Convert.ToByte(255));
                            for (int j = 0; j < strParam[i].ToString().Length; j = j + 2)
                            {
                                returnParameters.Add(Convert.ToByte(Convert.ToInt32(strParam[i].ToString().Substring(j, 2), 16)));
                            }
                        }
                        else
                        returnParameters.Add(Convert.ToByte(strParam[i]));
                    }
                    break;
                case "W38":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    
                    break;
                //change for Add student details
                case "W40":
                    // After three header bytes the fields come in triples: an ASCII value, then
                    // either a value other than "G" written as 2 bytes plus FF FF and the third
                    // field's hex pairs, or "G" with the third field sent as 2 bytes, most
                    // significant first.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.Add(Convert.ToByte(strParam[1]));
                    returnParameters.Add(Convert.ToByte(strParam[2]));
                    for (int i = 3; i < strParam.Length; i = i + 3)
                    {
                        returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[i]));
                        //Driver1CardID
                        if (strParam[i + 1].ToString() != "G")
                        {
                            returnParameters.AddRange(GetByteData(strParam[i + 1], 4, false, 0, false));
                            returnParameters.Add(Convert.ToByte(255));
                            returnParameters.Add(Convert.ToByte(255));
                            for (int j = 0; j < strParam[i + 2].ToString().Length; j = j + 2)
                            {
                                returnParameters.Add(Convert.ToByte(Convert.ToInt32(strParam[i + 2].ToString().Substring(j, 2), 16)));
                            }
                        }
                        //GRNo
                        else
                        {
                            returnParameters.AddRange(GetByteData(strParam[i + 2], 4, false, 0, false));
                        }
                    }
                    break;
                case "W42":
                    // Field 1 is sent as ASCII. A value of 1 adds eleven bytes, field 13 as 2
                    // bytes and groups of four (three 2-byte values and a byte); a value of 2
                    // sends only field 13. Every 2-byte value here is most significant first.
                    strParam = parameters.Split(new char[] { ':', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[1]));
                    if (Convert.ToInt16(strParam[1]) == 1)
                    {
                        returnParameters.Add(Convert.ToByte(strParam[2]));
                        returnParameters.Add(Convert.ToByte(strParam[3]));
                        returnParameters.Add(Convert.ToByte(strParam[4]));
                        returnParameters.Add(Convert.ToByte(strParam[5]));
                        returnParameters.Add(Convert.ToByte(strParam[6]));
                        returnParameters.Add(Convert.ToByte(strParam[7]));
                        returnParameters.Add(Convert.ToByte(strParam[8]));
                        returnParameters.Add(Convert.ToByte(strParam[9]));
                        returnParameters.Add(Convert.ToByte(strParam[10]));
                        returnParameters.Add(Convert.ToByte(strParam[11]));
                        returnParameters.Add(Convert.ToByte(strParam[12]));
                        returnParameters.AddRange(GetByteData(strParam[13], 4, false, 0, false));
                        for (int i = 14; i < strParam.Length; i = i + 4)
                        {
                            returnParameters.AddRange(GetByteData(strParam[i], 4, false, 0, false));
                            returnParameters.AddRange(GetByteData(strParam[i + 1], 4, false, 0, false));
                            returnParameters.AddRange(GetByteData(strParam[i + 2], 4, false, 0, false));
                            returnParameters.Add(Convert.ToByte(strParam[i + 3]));
                        }
                    }
                    //student ID
                    else if (Convert.ToInt16(strParam[1]) == 2)
                    {
                        returnParameters.AddRange(GetByteData(strParam[13], 4, false, 0, false));
                    }  
                    break;
                //Odometer Report W43
                case "W43":
                    log.InfoFormat("Extended Report Interval W43", new object[0]);
                    log.InfoFormat(parameters, new object[0]);
                    // Unlike most cases, empty pieces are kept here, so positions match the raw
                    // text exactly and an empty field fails in Convert.ToByte.
                    strParam = parameters.Split(new char[] { ':', ',' });
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.Add(Convert.ToByte(strParam[1]));
                    returnParameters.AddRange(GetByteData(strParam[2], 4, false, 0, false));
                    break;
                //Odometer Report W44
                case "W44":
                    log.InfoFormat("Get Extended Report Interval W44", new object[0]);
                    log.InfoFormat(parameters, new object[0]);
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));

                    break;
                case "W45":
                    log.InfoFormat("Set Ultrasonic Fuel Sensor Param W45", new object[0]);
                    log.InfoFormat(parameters, new object[0]);
                    // One byte, three 2-byte values least significant first, then two more bytes.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.AddRange(GetReverseData(strParam[1], 4, false, 0));
                    returnParameters.AddRange(GetReverseData(strParam[2], 4, false, 0));
                    returnParameters.AddRange(GetReverseData(strParam[3], 4, false, 0));
                    returnParameters.Add(Convert.ToByte(strParam[4]));
                    returnParameters.Add(Convert.ToByte(strParam[5]));

                    break;
                case "W46":
                    log.InfoFormat("Get Ultrasonic Fuel Sensor Param W46", new object[0]);
                    log.InfoFormat(parameters, new object[0]);
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));

                    break;
                case "W47":
                    log.InfoFormat("Get Sensor Extended Alert Time W47", new object[0]);
                    log.InfoFormat(parameters, new object[0]);
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "W48":
                    log.InfoFormat("Set Sensor Extended Alert Time W48", new object[0]);
                    log.InfoFormat(parameters, new object[0]);
                    // One byte followed by a 2-byte value, least significant first.
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.AddRange(GetReverseData(strParam[1], 4, false, 0));
                    break;
                case "W49":
                    // The whole parameter string is sent as ASCII, commas included.
                    returnParameters.AddRange(Encoding.ASCII.GetBytes(parameters));                    
                    break;
                //change for camera
                case "h":
                    {
                        // Fields 0 to 2 are sent as ASCII, and field 2 is also read as a number.
                        // 14 or 24 add a byte and ASCII text; 14 also adds more fields and a
                        // '.'-separated list that is consumed in groups of five.
                        strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[0]));
                        returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[1]));
                        returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[2]));
                        if (Convert.ToInt32(strParam[2]) == 14 || Convert.ToInt32(strParam[2]) == 24)
                        {
                            returnParameters.Add(Convert.ToByte(strParam[3]));
                            returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[4]));
                        }
                        if (Convert.ToInt32(strParam[2]) == 14)
                        {
                            returnParameters.Add(Convert.ToByte(strParam[5]));
                            returnParameters.AddRange(Encoding.ASCII.GetBytes(strParam[6]));
                            returnParameters.Add(Convert.ToByte(strParam[7]));
                            String[] cameradata = strParam[8].Split('.');
                            for (int i = 0; i < cameradata.Length; i = i + 5)
                            {
                                returnParameters.AddRange(Encoding.ASCII.GetBytes(cameradata[i]));
                                // The packed byte is the low two bits of the second value followed
                                // by the low six bits of the third: 1 and 10 give "01" + "001010",
                                // which is 74. Each group needs five entries even though the fifth
                                // is only sent for "L".
                                String first = ToBitArray(Convert.ToInt32(cameradata[i + 1].ToString()), 4);
                                String second = ToBitArray(Convert.ToInt32(cameradata[i + 2].ToString()), 8);
                                String finaldata = String.Concat(first.Substring(2, 2), second.Substring(2, 6));
                                returnParameters.Add(Convert.ToByte(Convert.ToInt64(finaldata, 2)));
                                returnParameters.Add(Convert.ToByte(cameradata[i + 3]));
                                if (cameradata[i] == "L")
                                {
                                    returnParameters.AddRange(Encoding.ASCII.GetBytes(cameradata[i + 4]));
                                }
                            }
                        }

                        break;
                    }
                case "o":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // Two single bytes from the first two fields.
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.Add(Convert.ToByte(strParam[1]));
                    break;
                case "s":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    break;
                case "i":
                    strParam = parameters.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    returnParameters.Add(Convert.ToByte(strParam[0]));
                    returnParameters.Add(Convert.ToByte(strParam[1]));
                    break;
            }
            return returnParameters;
        }

        /// <summary>
        /// Returns the absolute value of a decimal string as padLength / 2 bytes, least significant
        /// first. "300" with length 6 becomes hex "00012C", grouped as 00 01 2C and returned as 2C
        /// 01 00. Math.Abs drops the sign; coordinates carry it through prefix instead. A value
        /// needing more than padLength hex digits is not trimmed and its groups misalign: 70000 at
        /// length 4 gives "11 170", and Convert.ToByte throws OverflowException.
        /// </summary>
        public byte[] GetReverseData(string parameters, int padLength, bool isCoordinate, int prefix)
        {
            //If data is not 32 bit, pad it using 0
            //Convert to hex and call it simPIN variable
            StringBuilder simPIN = new StringBuilder(Math.Abs(Convert.ToInt32(parameters)).ToString(string.Format("X{0}", 2)).PadLeft(padLength, '0'));
            //Splits the value into 2 byte each using space as the separator
            for (int i = padLength - 2; i >= 2; i -= 2)
            {
                // Inserting from the right end first keeps the lower insert positions valid,
                // because each insert only shifts text to its right.
                simPIN.Insert(i, " ");
            }
            String[] splitIP = simPIN.ToString().Split(new char[] { ' ' });
            // isCoordinate replaces the first hex digit of the most significant group with prefix,
            // so prefix 8 turns "0B" into "8B" and the replaced digit is lost.
            if (isCoordinate)
            {
                //Prefix west or south;
                splitIP[0] = prefix + splitIP[0].Substring(1, 1);
            }
            List<byte> dataRtn = new List<byte>();
            for (int i = splitIP.Length - 1; i >= 0; i--)
            {
                dataRtn.Add(Convert.ToByte(splitIP[i], 16));
            }
            return dataRtn.ToArray();
        }

        /// <summary>
        /// Uses the same hex grouping as GetReverseData but returns bytes most significant first:
        /// "300" at length 4 gives 01 2C. With IsMSBFromRight the digits are padded on the right,
        /// so "12C" becomes "12C0" and gives 12 C0.
        /// </summary>
        public byte[] GetByteData(string parameters, int padLength, bool isCoordinate, int prefix, bool IsMSBFromRight)
        {
            //If data is not 32 bit, pad it using 0
            //Convert to hex and call it simPIN variable
            StringBuilder simPIN;
            if (IsMSBFromRight)
                simPIN = new StringBuilder(Math.Abs(Convert.ToInt32(parameters)).ToString(string.Format("X{0}", 2)).PadRight(padLength, '0'));
            else
                simPIN = new StringBuilder(Math.Abs(Convert.ToInt32(parameters)).ToString(string.Format("X{0}", 2)).PadLeft(padLength, '0'));

            //Splits the value into 2 byte each using space as the separator
            for (int i = padLength - 2; i >= 2; i -= 2)
            {
                simPIN.Insert(i, " ");
            }
            String[] splitIP = simPIN.ToString().Split(new char[] { ' ' });

            if (isCoordinate)
            {
                //Prefix west or south;
                splitIP[0] = prefix + splitIP[0].Substring(1, 1);
            }

            List<byte> dataRtn = new List<byte>();
            for (int i = 0; i <= splitIP.Length - 1; i++)
            {
                dataRtn.Add(Convert.ToByte(splitIP[i], 16));
            }
            return dataRtn.ToArray();
        }
        /// <summary>
        /// Gets the checksum of the entire command
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte GetChecksum(List<byte> data)
        {
            // XORs every byte except the first, which skips the start byte; for bytes 0x0C and
            // 0x53 after it the result is 0x5F. A result of 0x5B, 0x5D or 0x00 is replaced by
            // 0x40, so the returned checksum never takes those three values.
            byte crc = 0;
            //start from 2nd byte
            for (int index = 1; index < data.Count; index++)
            {
                crc ^= data[index];
            }
            
            switch (crc)
            {
                case 0x5B:
                case 0x5D:
                case 0x00:
                    crc = 0x40;
                    break;
            }
            return crc;
        }
        public StringBuilder FrameMessageInHex(string deviceID, log4net.ILog log,byte[] dataToBeParsed)
        {
            // Writes each byte as two uppercase hex digits separated by single spaces, with no
            // trailing space: 10 and 255 give "0A FF". An empty array gives an empty string. An
            // error is logged and whatever text was built up to that point is returned.
            StringBuilder dataInHex = new StringBuilder();
            try
            {
                for (int index = 0; index < dataToBeParsed.Length; index++)
                {
                    dataInHex.Append(Convert.ToInt32(dataToBeParsed[index]).ToString(string.Format("X2")));
                    if (index != dataToBeParsed.Length - 1)
                    {
                        dataInHex.Append(" ");
                    }
                }
                log.InfoFormat("The command to be sent to the Device {0} is {1}.", deviceID, dataInHex);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
            return dataInHex;
        }
        /// <summary>
        /// Helper method to framed latitude and longitude of stop
        /// </summary>
        /// <param name="latOrLonValue"></param>
        /// <returns></returns>        
        public byte[] FrameLatOrLon(string latOrLonValue)
        {            
            // Drops the trailing letter, which only selects the prefix. The rest is split into
            // integer part and fraction, the fraction is scaled by 60 / 100, and the result is
            // rounded to six decimals with the point removed. "12.5N" gives 12 + 0.5 × 60 / 100 =
            // 12.3, then "12.300000", then 12300000, which is 0xBBAEE0; with prefix 8 the bytes
            // are E0 AE BB 80. A value with no '.' makes Substring(-1) throw.
            byte[] returnValue = new byte[4];
            String latOrLonMinutesValue = latOrLonValue.Substring(0, latOrLonValue.Length - 1);
            //converting to MMMMM.MMM format to DDD.DDDDD
            string LatOrLon = latOrLonMinutesValue;
            String decimalValue = (Convert.ToDecimal(Convert.ToInt32(Math.Floor(Convert.ToDecimal(LatOrLon)))) + ((Convert.ToDecimal(LatOrLon.Substring(LatOrLon.IndexOf('.')))) * 60 / 100)).ToString("#0.000000");
            decimalValue = decimalValue.Replace(".", "");
            // A trailing N or W sets prefix 8, which puts 8 in the top hex digit of the most
            // significant byte (the last byte returned); any other letter uses 0.
            returnValue = GetReverseData(decimalValue, 8, true, latOrLonValue.EndsWith("N") || latOrLonValue.EndsWith("W") ? 8 : 0);
            return returnValue;
        }

        /// <summary>
        /// Convert an interger value to specified length of bits
        /// </summary>
        /// <returns></returns>
        public string ToBitArray(int data,int numBits)
        {
            // Emits numBits characters from the highest bit down, testing each with a single-bit
            // mask: ToBitArray(10, 4) gives "1010" and ToBitArray(5, 8) gives "00000101". Bits
            // above numBits are ignored, so ToBitArray(18, 4) gives "0010".
            StringBuilder bits = new StringBuilder();
            int baseInt = Convert.ToInt32(Math.Pow(2,numBits-1));
            for (int nPos = numBits - 1; nPos >= 0; nPos--)
            {
                if ((data & baseInt) > 0)
                {
                    bits.Append("1");
                }
                else
                {
                    bits.Append("0");
                }
                baseInt >>= 1;
            }
            return bits.ToString();
        }

        /// <summary>
        /// Helps in logging the command to the database
        /// </summary>
        internal void LogInDB(int sequenceNo, bool isUnableToProcess)
        {
            // Requires an instance from the string constructor: it reads DeviceID, Message, IP,
            // Port and SentDateTime from the parsed table and looks the label up in the code
            // table. A missing key returns null from the Hashtable, ToString then throws
            // NullReferenceException, and the rethrow passes it to the caller after the finally
            // block runs.
            DataAccess dataAccess = new DataAccess();
            try
            {
                // The stored parameter text is the second ':'/',' piece for "Z", and otherwise
                // Param with each "@@" replaced by ':'. Without Param an empty string is stored.
                // The command is stored as its table label, not as its code.
                dataAccess.InsertCommandSent(commandInformation["DeviceID"].ToString(), commands[commandInformation["Message"].ToString()].ToString(), commandInformation["IP"].ToString(), commandInformation["Port"].ToString(), commandInformation["Param"] != null ? (commandToDevice.Equals("Z") ? commandInformation["Param"].ToString().Split(new char[] { ':', ',' })[1] : commandInformation["Param"].ToString().Replace("@@", ":")) : string.Empty, sequenceNo, userID, commandInformation["SentDateTime"].ToString(), false);
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs whether or not the insert throws, so the data access object is always
                // disposed.
                dataAccess.Dispose();
            }
        }

        #region Dispose
        /// <summary>
        /// Dispose all the pointer variables
        /// </summary>
        public void Dispose()
        {
            // Only drops references and closes nothing. Parsed fields such as deviceID stay set,
            // while LogInDB can no longer run because both tables are now null.
            commands = null;
            commandToBeSent = string.Empty;
            commandInformation = null;
        }
        #endregion
    }
}
