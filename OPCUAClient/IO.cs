/*
 * Runs an OPC UA client task that moves values between a local tag buffer and an OPC UA server
 * each time a trigger tag changes. Init finds the trigger, completion and error tags in the
 * buffer, then parses the task XML into settings and a list of tag-to-node mappings. It then calls
 * Exec, which never returns. Exec checks the trigger every 100 ms, opens a session or reuses the
 * current one, and runs WriteUA and/or ReadUA depending on the command letters. Each transfer ends
 * by writing the result code to the error tag and incrementing the completion counter.
 */
using DataCollector;
using Opc.Ua;
using Opc.Ua.Client;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;
#pragma warning disable CS8618
namespace OPCUAClient
{
	/// <summary>
	/// One instance serves one task. The session, tag list and parsed settings stay in fields and
	/// are reused from one trigger to the next.
	/// </summary>
	public class IO
	{
		//General Task Parameters
		int execTagi = new();
		int complTagi;
		int errTagi;
		int errorCode;
		int exec;
		int compl;
		private string TaskName;
		private int TaskError;
		//Client Parameters
		Session session;
		ConfiguredEndpoint endpoint;
		string oldUAServer;

		public void Init(string ComplTagName, string ExecTagName, string ErrorTagName, XmlDocument Parameters)
		{
			//Инициализация тасктэга
			object execValue = null, complValue = null, errorTagValue = null;
			string? tagType = null;
			int size = 0, quality = 0, alrstatus = 0;
			DateTime timestamp = default;
			// The out index execTagi is kept so that Exec can read the trigger by index. The value
			// read here becomes the baseline, so the value already present at startup does not
			// start a transfer. complTagi and errTagi are found the same way.
			TagBuffer.ReadTag(out errorCode, ExecTagName, 0, out execValue, out tagType, out execTagi, out size, out quality, out alrstatus, out timestamp);
			if (errorCode == 0)
				exec = Convert.ToInt32(execValue);
			TagBuffer.ReadTag(out errorCode, ComplTagName, 0, out complValue, out tagType, out complTagi, out size, out quality, out alrstatus, out timestamp);
			if (errorCode == 0)
				compl = Convert.ToInt32(complValue);
			TagBuffer.ReadTag(out errorCode, ErrorTagName, 0, out errorTagValue, out tagType, out errTagi, out size, out quality, out alrstatus, out timestamp);
			//Task initialization
			Console.WriteLine("Init OPC UA Client");
			XmlElement? tasklist = Parameters.DocumentElement;
			string serverAddress = "";
			// Each missing required element sets its own code in TaskError. A later missing
			// element overwrites an earlier one, so when both name and command are missing the
			// code is 104.
			if (tasklist != null)
			{
				//Task name
				XmlNode? Name = tasklist.SelectSingleNode("name");
				if (Name != null)
				{
					TaskName = Name.InnerText;
				}
				else { TaskError = 100; }
				//Server address
				XmlNode? Server = tasklist.SelectSingleNode("server");
				if (Server != null)
				{
					serverAddress = Server.InnerText;
					// A value such as "$addr[2]" means the server address is read from element 2
					// of tag addr at each trigger, and that index must be a plain number. Any
					// other text is used as the address itself.
					if (serverAddress.Contains("$"))
					{
						var parts = serverAddress.Split('[');
						UAServerTag = parts[0].Replace("$", "");
						if (parts.Length > 1)
						{
							UAServerTagindex = Convert.ToInt32(parts[1].Replace("]", ""));
						}
					}
					else
						UAServer = serverAddress;
				}
				else { TaskError = 101; }
				//Request timeout
				XmlNode? Timeout = tasklist.SelectSingleNode("timeout");
				if (Timeout != null)
				{
					timeout = Convert.ToInt32(Timeout.InnerText);
				}
				else { TaskError = 102; }
				//Session timeout
				XmlNode? Sessiontimeout = tasklist.SelectSingleNode("sessiontimeout");
				if (Sessiontimeout != null)
				{
					sessiontimeout = Convert.ToUInt32(Sessiontimeout.InnerText);
				}
				else { TaskError = 103; }
				//Command
				XmlNode? Command = tasklist.SelectSingleNode("command");
				if (Command != null)
				{
					UACommand = Command.InnerText;
				}
				else { TaskError = 104; }
				//ErrorVal
				XmlNode? errval = tasklist.SelectSingleNode("errorval");
				if (errval != null)
				{
					// An empty errorval element leaves the error value switched off and sets no
					// error code. A numeric value switches it on for ReadUA.
					if (errval.InnerText != "")
					{
						errorvalue = Convert.ToInt32(errval.InnerText);
						enableerrorvalue = true;
					}
				}
				else { TaskError = 105; }
				//Parameters to write and read
				XmlNodeList? nodes = tasklist?.SelectNodes("data");
				string TagName = "";
				int TagIndex = 0;
				string TagIndexTag = "";
				string TagNodeAddress = "";
				double add = 0, div = 1;
				foreach (XmlNode node in nodes)
				{
					// Only div and add are reset for each entry. The address carries over, so an
					// entry without an address element reuses the previous entry's address.
					div = 1; add = 0;
					//tag name
					XmlNode? Tag = node.SelectSingleNode("tag");
					if (Tag != null)
					{
						var parts = Tag.InnerText.Split('[');
						TagName = parts[0].Replace("$", "");
						TagIndex = 0;
						TagIndexTag = "";
						// A tag such as "level[3]" gives the fixed index 3. A tag such as
						// "level[$i]" stores i as an index tag, whose value is read at every
						// transfer.
						if (parts.Length>1)
						{ 
							if (parts[1].Contains("$")){
								TagIndexTag=parts[1].Replace("]", "");
								TagIndexTag=TagIndexTag.Replace("$", "");
							}
							else
							TagIndex = Convert.ToInt32(parts[1].Replace("]", ""));
						}
					}
					else { TaskError = 110; }
					//node address
					XmlNode? Node = node.SelectSingleNode("address");
					if (Node != null)
					{
						TagNodeAddress = Node.InnerText;
					}
					//divider
					XmlNode? Div = node.SelectSingleNode("div");
					if (Div != null)
					{
						// Both '.' and ',' are changed to the culture's separator, so "0.5" and
						// "0,5" parse the same. Text that fails to parse falls back to 1.
						if (!double.TryParse(Div.InnerText.Replace('.',decSeparator).Replace(',', decSeparator), out div)) div = 1;
					}
					//add
					XmlNode? Add = node.SelectSingleNode("add");
					if (Add != null)
					{
						if (!double.TryParse(Add.InnerText.Replace('.', decSeparator).Replace(',', decSeparator), out add)) add = 0;
					}
					//add new record
					TagBuffer.ReadTag(out _, TagName, TagIndex, out _, out tagType, out _, out _, out _, out _, out _);
					TagList.Add(new myTags { NAME = TagName, INDEX = TagIndex, INDEXTAG= TagIndexTag, NODEADDRESS = TagNodeAddress, DIV = div, ADD = add, TAGTYPE = tagType });
				}
			}
			else { errorCode = 101; }
			//Error check
			int writeErr = 0;
			// Exec loops forever, so Init does not return once the task starts. On an init error,
			// only the code is written to the error tag.
			if (TaskError == 0)
			{
				Console.WriteLine(TaskName + " готов");
				Exec();
			}
			else
			{
				TagBuffer.WriteValue(out writeErr, ErrorTagName, TaskError, 0);
				Console.WriteLine(TaskName + " ОШИБКА" + TaskError);
			}
		}
		/// <summary>
		/// Features block
		/// </summary>

		//Exec
		private void Exec()
		{
			object execval = null, val = null;
			while (true)
			{
				Thread.Sleep(100);
				TagBuffer.ReadValueI(out errorCode, execTagi, out execval);
				// A transfer runs on any change of the trigger value, not only on an increase.
				if (errorCode == 0 && exec != Convert.ToInt32(execval))
				{
					//Read OPCUA server address
					if (UAServerTag != "")
					{
						TagBuffer.ReadValue(out errorCode, UAServerTag, UAServerTagindex, out val);
						if (errorCode == 0)
						{
							// The address is read again at every trigger. When it differs from the
							// previous one, the open session is closed so that a new one is made
							// for the new server.
							UAServer = val.ToString();
							//Close previous session if address is not consistend
							if (UAServer != oldUAServer)
							{
								CloseSession();
								oldUAServer = UAServer;
							}
						}
					}
					//Connect to server
					if (session == null)
					{
						try
						{
							var selectedEndpoint = CoreClientUtils.SelectEndpoint(UAServer, haveAppCertificate, timeout);
							EndpointConfiguration endpointConfiguration = EndpointConfiguration.Create(config);
							//connection
							endpoint = new ConfiguredEndpoint(selectedEndpoint.Server, endpointConfiguration);
							endpoint.Update(selectedEndpoint);
							CreateSession(endpoint);
							Console.WriteLine("connecting...");
							// CreateSession is async void and returns at its first await. This
							// loop therefore waits up to timeout milliseconds for the session
							// field to be set.
							DateTime dt = DateTime.Now.AddMilliseconds(timeout);
							while (dt > DateTime.Now & session == null)
								Thread.Sleep(100);
						}
						catch (Exception ex)
						{
							errorCode = 401;
							Console.WriteLine(TaskName + " " + ex.ToString());
						}
					}
					//Session exist
					if (session != null)
					{
						Console.WriteLine(TaskName + " connected");
						//Write
						if (UACommand.Contains("w"))
						{ errorCode=(int)WriteUA(); }
						//Read Analogs
						if (UACommand.Contains("r"))
						{ errorCode=(int)ReadUA(); }
					}
					else
						errorCode = 402;
					Console.WriteLine(TaskName + " Complete with Error" + errorCode);
					// The trigger value is saved only after the work is done, so a change made
					// during a transfer is not seen as a new trigger.
					exec = Convert.ToInt32(execval);
					// errorCode is passed as the value before this call reuses it as its out
					// argument.
					TagBuffer.WriteValueI(out errorCode, errTagi, errorCode);
					compl++;
					TagBuffer.WriteValueI(out errorCode, complTagi, compl);
				}
			}
		}
		readonly List<myTags> TagList = new();
		string UAServerTag = "";		//OPC UA server address TAG
		int UAServerTagindex = 0;		//TAG index
		string UAServer = "";			//OPC UA server Address
		string UACommand = "r";         //Command
		int timeout = 10000;			//Connect Timeout mS
		uint sessiontimeout = 600000;	//Session timeout mS
		int errorvalue = 0;				//Error val Tag change
		bool enableerrorvalue = false;
		/// <summary>
		/// Only the first character of the current culture's decimal separator is used, for parsing
		/// div and add.
		/// </summary>
		private char decSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
		private DataCollector.Buffer TagBuffer = new();
		//Create UA Session
		private async void CreateSession(ConfiguredEndpoint endpoint)
		{
			try
			{
				// The session uses an anonymous identity and the session timeout from the task
				// XML. If creation fails, session stays null and Exec reports 402.
				session = await Session.Create(config, endpoint, false, sessionName, sessiontimeout, new UserIdentity(new AnonymousIdentityToken()), null);
			}
			catch (Exception ex)
			{
				Console.WriteLine(TaskName + " " + ex.Message);
				errorCode = 401;
			}
		}
		//Close UA session
		private void CloseSession()
		{
			if (session != null)
			{
				Console.WriteLine(TaskName + " Disconnect");
				session.Close();
				// Clearing the field makes the next trigger open a new session.
				session = null;
			}
		}
		string sessionName = "uasessionname";
		bool haveAppCertificate = false;
		/// <summary>
		/// One entry per data element: buffer tag name, fixed index or index tag, node address
		/// text, scaling values, and the buffer's type name.
		/// </summary>
		struct myTags
		{
			myTags(string Name, int Index, string IndexTag, string NodeAddress, double Add, double Div, string TagType)
			{
				NAME = Name;
				INDEX = Index;
				INDEXTAG = IndexTag;
				NODEADDRESS = NodeAddress;
				ADD = Add;
				DIV = Div;
				TAGTYPE = TagType;
			}
			public string NAME { get; set; }
			public int INDEX { get; set; }
			public string INDEXTAG { get; set; }
			public string NODEADDRESS { get; set; }
			public double ADD { get; set; }
			public double DIV { get; set; }
			public string TAGTYPE { get; set; }
		}
		/// <summary>
		/// This configuration is used both for the endpoint configuration in Exec and for
		/// Session.Create in CreateSession.
		/// </summary>
		ApplicationConfiguration config = new()
		{
			ApplicationName = "OPCUAClient",
			ApplicationType = ApplicationType.Client,

			SecurityConfiguration = new SecurityConfiguration
			{
				ApplicationCertificate = new CertificateIdentifier
				{
					StoreType = @"X509Store",
					StorePath = @"CurrentUser\My",
					SubjectName = "CN = opcua, DC =localhost"
				},

				TrustedPeerCertificates = new CertificateTrustList(),
				TrustedIssuerCertificates = new CertificateTrustList(),
				RejectedCertificateStore = new CertificateStoreIdentifier(),
				AutoAcceptUntrustedCertificates = false,
			},

			TransportQuotas = new TransportQuotas { OperationTimeout = 20000, MaxStringLength = 1048576 },
			ClientConfiguration = new ClientConfiguration { DefaultSessionTimeout = 600000, MinSubscriptionLifetime = 10000, },
		};

		/// <summary>
		/// Функция записи переменных в ОРС UA сервер
		/// </summary>
		/// <returns>Код ошибки</returns>
		private uint WriteUA()
		{
			uint Err=0;
			int err = 0;
			int index = 0;
			object val = null, value = null;
			try
			{
				DiagnosticInfoCollection diagnosticInfos = null;

				WriteValueCollection nodesToWrite = new();
				for (int i = 0; i < TagList.Count; i++)
				{
					WriteValue nodeToWrite = new();
					nodeToWrite.NodeId = new(TagList[i].NODEADDRESS);
					nodeToWrite.AttributeId = Attributes.Value;
					//Значение индекса
					if (TagList[i].INDEXTAG != "")
					{
						// If the index tag cannot be read, index keeps the previous entry's value,
						// because it is declared outside the loop.
						TagBuffer.ReadValue(out err, TagList[i].INDEXTAG, 0, out val);
						if (err == 0)
							index = Convert.ToInt32(val);
					}
					else
					{
						index = TagList[i].INDEX;
					}
					//Вычитывание параметра из буферов
					TagBuffer.ReadValue(out err, TagList[i].NAME, index, out value);
					object myval = 0;
					// The int and real cases undo ReadUA's scaling. With DIV 10 and ADD -100, a
					// buffer value of 20 is sent as (20 + 100) × 10 = 1200, and ReadUA turns 1200
					// back into 1200 / 10 − 100 = 20.
					if (TagList[i].TAGTYPE=="int")
					{
						myval = Convert.ToInt32((Convert.ToInt32(value )- TagList[i].ADD) * TagList[i].DIV);
					}
					else if (TagList[i].TAGTYPE == "real")
					{
						myval = Convert.ToSingle((Convert.ToSingle(value) - TagList[i].ADD) * TagList[i].DIV);
					}
					else if (TagList[i].TAGTYPE == "bool")
					{
						if (Convert.ToInt32(value)==0)
							myval = Convert.ToBoolean(0);
						else
							myval = Convert.ToBoolean(1);
					}
					else {
						myval = value;
					}
					nodeToWrite.Value.Value = myval;
					nodeToWrite.Value.StatusCode = StatusCodes.Good;
					nodeToWrite.Value.ServerTimestamp = DateTime.MinValue;
					nodeToWrite.Value.SourceTimestamp = DateTime.MinValue;

					//Запись на сервер
					if (err == 0)
					{ nodesToWrite.Add(nodeToWrite); }
					else { Err = (uint)err; }
				}
				if (Err == 0)
				{
					session.Write(
				null,
				nodesToWrite,
				out StatusCodeCollection results,
				out diagnosticInfos);
					// The result is the largest status code among the items, so it is Good (0)
					// only when every item succeeded. Bad codes have the top bit set, so they
					// become negative after the cast to int in Exec.
					Err = results.MaxBy(x => x.Code).Code;
				}
				return Err;
			}
			catch (Exception ex)
			{
				Console.WriteLine(TaskName + " " + ex.ToString());
				// Any exception closes the session, so the next trigger reconnects.
				CloseSession();
				return 400;
			}
		}
		/// <summary>
		/// Функция чтения ОРС UA сервера
		/// </summary>
		/// <returns>ErrorCode</returns>
		private uint ReadUA()
		{
			int index = 0;
			int err = 0;
			object val = null;
			try
			{
				DataValueCollection results = null;
				DiagnosticInfoCollection diagnosticInfos = null;

				ReadValueIdCollection nodesToRead = new();
				for (int i = 0; i < TagList.Count; i++)
				{
					// Формирование запроса
					ReadValueId nodeToRead = new();
					nodeToRead.NodeId = new(TagList[i].NODEADDRESS);
					nodeToRead.AttributeId = Attributes.Value;
					nodeToRead.IndexRange = null;
					nodeToRead.DataEncoding = null;
					nodesToRead.Add(nodeToRead);
				}
				// Вычитывание параметров 
				session.Read(
					null,
					0d,
					TimestampsToReturn.Both,
					nodesToRead,
					out results,
					out diagnosticInfos);
				for (int i = 0; i < TagList.Count; i++)
				{
					//записываем прочитанное из сервера
					if (results[i].Value != null || (results[i].StatusCode.Code != StatusCodes.Good & enableerrorvalue))
					{
						if (TagList[i].INDEXTAG != "")
						{
							TagBuffer.ReadValue(out err, TagList[i].INDEXTAG, 0, out val);
							if (err == 0)
								index = Convert.ToInt32(val);
						}
						else
						{
							index = TagList[i].INDEX;
						}
						//Значение
						object value;
						if (results[i].StatusCode.Code != StatusCodes.Good & enableerrorvalue)
							value = errorvalue;	
						else
							value = Convert.ToDouble(results[i].Value) / TagList[i].DIV + TagList[i].ADD;
						//Запись буфера
						TagBuffer.WriteValue(out err, TagList[i].NAME, value, index);
					}
				}
				// Returns 0 even when single items had bad status or buffer writes reported
				// errors.
				return 0;
			}
			catch (Exception ex)
			{
				Console.WriteLine(TaskName + " " + ex.ToString());
				CloseSession();
				return 400;
			}
		}
	}
}
