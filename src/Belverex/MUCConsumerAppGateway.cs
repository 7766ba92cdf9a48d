/*
 * Handles the appgateway context. Server-sent requests for the profile list, the active profile,
 * the product type and CLI override settings are each acknowledged at once with Result true under
 * the server's invokeId. They are then applied to properties whose setters raise change events.
 * Requests sent by this side, such as GetProfiles, SetProfileId, GetCliOverride and the CLI
 * override setters, use the shared outstanding-request dictionary and block until the matching
 * response or a timeout. Handlers run on the read thread, so the change events fire there too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Belverex
{
	public partial class MUCConsumer
	{
		/// <summary>
		/// Null is the starting value, before any SetUCProductRequest. None is also used when the
		/// server's value cannot be parsed.
		/// </summary>
		public enum UcProductType { Null, None, OneNumberMobile, OneNumberMobileOptionalANumber, OneNumber }
		private UcProductType _ucProduct = UcProductType.Null;
		/// <summary>
		/// The setter raises UcProductChanged only when the value really changes.
		/// </summary>
		public UcProductType UcProduct
		{
			get { return _ucProduct; }
			private set { if (_ucProduct != value) { _ucProduct = value; OnUcProductChanged(); } }
		}
		public event Action<UcProductType> UcProductChanged;
		void OnUcProductChanged()
		{
			var handler = UcProductChanged; if (handler != null) { handler(this.UcProduct); }
		}

		/// <summary>
		/// The setter raises CurrentProfileIdChanged only when the id really changes;
		/// ProfileRequestXml relies on this.
		/// </summary>
		private string _currentProfileId = null;
		public string CurrentProfileId
		{
			get { return _currentProfileId; }
			private set { if (_currentProfileId != value) { _currentProfileId = value; OnCurrentProfileIdChanged(); } }
		}
		public event Action<string> CurrentProfileIdChanged;
		void OnCurrentProfileIdChanged()
		{
			var handler = CurrentProfileIdChanged; if (handler != null) { handler(this.CurrentProfileId); }
		}

		/// <summary>
		/// Keyed by profile id, with values (name, englishName). SortedDictionary keeps the ids in
		/// ordinal-free default string order.
		/// </summary>
		private System.Collections.Generic.SortedDictionary<string, Tuple<string, string>> _currentProfiles = new SortedDictionary<string, Tuple<string, string>>();
		public System.Collections.Generic.SortedDictionary<string, Tuple<string, string>> CurrentProfiles
		{
			get { return _currentProfiles; }
			// Replacing the dictionary always raises the event, even when the new content equals
			// the old.
			set { _currentProfiles = value; OnCurrentProfilesChanged(); }
		}
		public event Action<System.Collections.Generic.SortedDictionary<string, Tuple<string, string>>> CurrentProfilesChanged;
		void OnCurrentProfilesChanged()
		{
			var handler = CurrentProfilesChanged; if (handler != null) { handler(this.CurrentProfiles); }
		}

		/// <summary>
		/// Set by SetCliOverrideRequestXml; MobileNumber and BoundNumber are also filled from
		/// AuthenticationResponseXml.
		/// </summary>
		public string MobileNumber { get; private set; }
		public string MobileCliOverrideNumberInOut { get; private set; }
		public string MobileCliOverrideNumber { get; private set; }
		public string BoundCliOverrideNumberInOut { get; private set; }
		public string BoundCliOverrideNumber { get; private set; }
		public string BoundNumber { get; private set; }
		/// <summary>
		/// Argument order: Mobile option, Mobile value, Mobile number, Bound option, Bound value,
		/// Bound number.
		/// </summary>
		public event Action<string, string, string, string, string, string> CliOverrideNumberChanged;
		void OnCliOverrideNumberChanged()
		{
			var handler = CliOverrideNumberChanged; if (handler != null) { handler(this.MobileCliOverrideNumberInOut, this.MobileCliOverrideNumber, this.MobileNumber, this.BoundCliOverrideNumberInOut, this.BoundCliOverrideNumber, this.BoundNumber); }
		}

		/// <summary>
		/// Both server-sent requests and responses to this side's requests arrive here, told apart
		/// by the first child's name; unknown names are ignored.
		/// </summary>
		private void AppGatewayContextXml(MUCConsumer state, XElement xmlRoot)
		{
			try
			{
				XElement xmlAppGw = xmlRoot.Elements().First();
				switch (xmlAppGw.Name.LocalName)
				{
					case "ProfileRequest":
						ProfileRequestXml(state, xmlAppGw, xmlRoot);
						break;
					case "ProfileResponse":
						ProfileResponseXml(state, xmlAppGw, xmlRoot);
						break;
					case "SetUCProductRequest":
						SetUcProductRequestXml(state, xmlAppGw, xmlRoot);
						break;
					case "SetProfileRequest":
						SetProfileRequestXml(state, xmlAppGw, xmlRoot);
						break;
					case "SetProfileResponse":
						SetProfileResponseXml(state, xmlAppGw, xmlRoot);
						break;
					case "CLIOverrideResponse":
						CliOverrideResponseXml(state, xmlAppGw, xmlRoot);
						break;
					case "SetCLIOverrideRequest":
						SetCliOverrideRequestXml(state, xmlAppGw, xmlRoot);
						break;
					case "SetCLIOverrideResponse":
						SetCliOverrideResponseXml(state, xmlAppGw, xmlRoot);
						break;
				}
			}
			catch (Exception e)
			{
				ToTrace(TraceLevel.Error, "AppGatewayContextXml - Type:" + e.GetType() + ", Exception:" + e.Message);
			}
		}
		/// <summary>
		/// The acknowledgement goes out first. Then the profile list replaces CurrentProfiles and
		/// the active id is set. Duplicate profile ids make ToDictionary throw after the
		/// acknowledgement has been sent; the exception is logged and the old profiles stay.
		/// </summary>
		private void ProfileRequestXml(MUCConsumer state, XElement xmlAppGw, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			ProfileResponseXml(state, invokeId, true, null);
			CurrentProfiles = new SortedDictionary<string, Tuple<string, string>>(xmlAppGw.Elements("Profile")
				.ToDictionary(p => (string)p.Attribute("id"), p => new Tuple<string, string>((string)p.Attribute("name"), (string)p.Attribute("englishName"))));
			// Clearing the backing field without an event makes the setter below see a change. For
			// example, active id "2" before and after the push still raises
			// CurrentProfileIdChanged. If no profile is active, the id goes from null to null and
			// no event fires.
			this._currentProfileId = null;
			this.CurrentProfileId = xmlAppGw.Elements("Profile")
				.Where(p => (bool?)p.Attribute("active") == true).Select(p => (string)p.Attribute("id")).FirstOrDefault();
		}
		/// <summary>
		/// Builds the acknowledgement under the server's invokeId; ResultText is added only for a
		/// non-empty message.
		/// </summary>
		private void ProfileResponseXml(MUCConsumer state, int invokeId, bool result, string message)
		{
			XElement xmlResponse = new XElement("ProfileResponse", new XElement("Result", result));
			if (!string.IsNullOrEmpty(message)) { xmlResponse.Add(new XElement("ResultText", message)); }
			XElement xmlRoot = MakeBaseMUCXml(DataContext.appgateway, invokeId);
			xmlRoot.Add(xmlResponse);
			WriteStream(state, xmlRoot.ToString(SaveOptions.DisableFormatting));
		}

		/// <summary>
		/// Returns (Result, profiles, active id) built from the reply, without touching
		/// CurrentProfiles. After 20 s or a dropped link it returns (false, an empty dictionary,
		/// null).
		/// </summary>
		public Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string> GetProfiles()
		{
			ValidateSession();
			XElement xmlRequest = new XElement("ProfileRequest");
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.appgateway, invokeId);
			xmlRoot.Add(xmlRequest);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromSeconds(20)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				string curr = xmlResult.Elements("Profile")
				 .Where(e => (bool?)e.Attribute("active") == true).Select(e => (string)e.Attribute("id")).FirstOrDefault();
				return new Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string>((bool)xmlResult.Element("Result"),
					new SortedDictionary<string, Tuple<string, string>>(xmlResult.Elements("Profile")
					.ToDictionary(p => (string)p.Attribute("id"), p => new Tuple<string, string>((string)p.Attribute("name"), (string)p.Attribute("englishName")))), curr);
			}
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return new Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string>(false, new SortedDictionary<string, Tuple<string, string>>(), null);
		}
		public IAsyncResult BeginGetProfiles(AsyncCallback callBack, object state)
		{
			Task<Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string>> task = Task<Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string>>
				.Factory.StartNew((_) => { return GetProfiles(); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		public Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string> EndGetProfiles(IAsyncResult ar)
		{
			try
			{
				Task<Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string>> task = (Task<Tuple<bool, SortedDictionary<string, Tuple<string, string>>, string>>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Completes GetProfiles by invokeId. Its name matches the acknowledgement builder, but the
		/// parameter types select this overload.
		/// </summary>
		private void ProfileResponseXml(MUCConsumer state, XElement xmlAppGw, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			OutstandingMUCRequest outstandingMUCRequest;
			if (_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest))
			{
				ToTrace(System.Diagnostics.TraceLevel.Info, "ProfileResponseXml - InvokeId:" + invokeId + " found in OutstandingMUCRequests");
				outstandingMUCRequest.Tag = xmlAppGw;
				outstandingMUCRequest.WaitEvent.Set();
			}
			else ToTrace(System.Diagnostics.TraceLevel.Error, "ProfileResponseXml - InvokeId:" + invokeId + " not found in OutstandingMUCRequests ?");
		}

		/// <summary>
		/// Acknowledges, then takes the id attribute as the active profile; a missing attribute
		/// sets null.
		/// </summary>
		private void SetProfileRequestXml(MUCConsumer state, XElement xmlAppGw, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			SetProfileResponseXml(state, invokeId, true, null);
			this.CurrentProfileId = (string)xmlAppGw.Attribute("id");
		}
		/// <summary>
		/// Builds the acknowledgement for a server-sent SetProfileRequest under the server's
		/// invokeId.
		/// </summary>
		private void SetProfileResponseXml(MUCConsumer state, int invokeId, bool result, string message)
		{
			XElement xmlResponse = new XElement("SetProfileResponse", new XElement("Result", result));
			if (!string.IsNullOrEmpty(message)) { xmlResponse.Add(new XElement("ResultText", message)); }
			XElement xmlRoot = MakeBaseMUCXml(DataContext.appgateway, invokeId);
			xmlRoot.Add(xmlResponse);
			WriteStream(state, xmlRoot.ToString(SaveOptions.DisableFormatting));
		}

		/// <summary>
		/// Waits up to 30 s and returns the response's Result. CurrentProfileId is not changed
		/// here; it changes only when the server sends SetProfileRequest.
		/// </summary>
		public bool SetProfileId(string profileId)
		{
			ValidateSession();
			XElement xmlRequest = new XElement("SetProfileRequest", new XAttribute("id", profileId));
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.appgateway, invokeId);
			xmlRoot.Add(xmlRequest);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromSeconds(30)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				return (bool)xmlResult.Element("Result");
			}
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return false;
		}
		public IAsyncResult BeginSetProfileId(string profileId, AsyncCallback callBack, object state)
		{
			Task<bool> task = Task<bool>.Factory.StartNew((_) => { return SetProfileId(profileId); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		public bool EndSetProfileId(IAsyncResult ar)
		{
			try
			{
				Task<bool> task = (Task<bool>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Completes SetProfileId by invokeId.
		/// </summary>
		private void SetProfileResponseXml(MUCConsumer state, XElement xmlAppGw, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			OutstandingMUCRequest outstandingMUCRequest;
			if (_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest))
			{
				ToTrace(System.Diagnostics.TraceLevel.Info, "SetProfileResponseXml - InvokeId:" + invokeId + " found in OutstandingMUCRequests");
				outstandingMUCRequest.Tag = xmlAppGw;
				outstandingMUCRequest.WaitEvent.Set();
			}
			else ToTrace(System.Diagnostics.TraceLevel.Error, "SetProfileResponseXml - InvokeId:" + invokeId + " not found in OutstandingMUCRequests ?");
		}

		/// <summary>
		/// Acknowledges first, then parses ucProduct case-insensitively, so "onenumbermobile" gives
		/// OneNumberMobile. A missing or unknown value gives None.
		/// </summary>
		private void SetUcProductRequestXml(MUCConsumer state, XElement xmlAppGw, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			SetUcProductResponseXml(state, invokeId, true, null);
			UcProductType product;
			if (!Enum.TryParse<UcProductType>((string)xmlAppGw.Attribute("ucProduct"), true, out product)) product = UcProductType.None;
			this.UcProduct = product;
		}
		/// <summary>
		/// Builds the acknowledgement for a server-sent SetUCProductRequest.
		/// </summary>
		private void SetUcProductResponseXml(MUCConsumer state, int invokeId, bool result, string message)
		{
			XElement xmlResponse = new XElement("SetUCProductResponse", new XElement("Result", result));
			if (!string.IsNullOrEmpty(message)) { xmlResponse.Add(new XElement("ResultText", message)); }
			XElement xmlRoot = MakeBaseMUCXml(DataContext.appgateway, invokeId);
			xmlRoot.Add(xmlResponse);
			WriteStream(state, xmlRoot.ToString(SaveOptions.DisableFormatting));
		}

		/// <summary>
		/// Returns (Result, Mobile element, Bound element); either element is null when the reply
		/// lacks it. After 20 s or a dropped link it returns (false, null, null). The CLI
		/// properties are not updated here.
		/// </summary>
		public Tuple<bool, XElement, XElement> GetCliOverride()
		{
			ValidateSession();
			XElement xmlRequest = new XElement("CLIOverrideRequest");
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.appgateway, invokeId);
			xmlRoot.Add(xmlRequest);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromSeconds(20)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				return new Tuple<bool, XElement, XElement>((bool)xmlResult.Element("Result"), xmlResult.Element("Mobile"), xmlResult.Element("Bound"));
			}
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return new Tuple<bool, XElement, XElement>(false, null, null);
		}
		public IAsyncResult BeginGetCliOverride(AsyncCallback callBack, object state)
		{
			Task<Tuple<bool, XElement, XElement>> task = Task<Tuple<bool, XElement, XElement>>.Factory.StartNew((_) => { return GetCliOverride(); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		public Tuple<bool, XElement, XElement> EndGetCliOverride(IAsyncResult ar)
		{
			try
			{
				Task<Tuple<bool, XElement, XElement>> task = (Task<Tuple<bool, XElement, XElement>>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Completes GetCliOverride by invokeId.
		/// </summary>
		private void CliOverrideResponseXml(MUCConsumer state, XElement xmlAppGw, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			OutstandingMUCRequest outstandingMUCRequest;
			if (_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest))
			{
				ToTrace(System.Diagnostics.TraceLevel.Info, "CLIOverrideResponseXml - InvokeId:" + invokeId + " found in OutstandingMUCRequests");
				outstandingMUCRequest.Tag = xmlAppGw;
				outstandingMUCRequest.WaitEvent.Set();
			}
			else ToTrace(System.Diagnostics.TraceLevel.Error, "CLIOverrideResponseXml - InvokeId:" + invokeId + " not found in OutstandingMUCRequests ?");
		}

		/// <summary>
		/// Acknowledges first, then reassigns all six properties from the first Mobile and Bound
		/// elements. A missing element or attribute sets null, so a push with only Mobile clears
		/// the Bound values. The change event fires once, after all six are set.
		/// </summary>
		private void SetCliOverrideRequestXml(MUCConsumer state, XElement xmlAppGw, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			SetCliOverrideResponseXml(state, invokeId, true, null);
			MobileCliOverrideNumberInOut = (string)xmlAppGw.Elements("Mobile").Attributes("option").FirstOrDefault();
			MobileCliOverrideNumber = (string)xmlAppGw.Elements("Mobile").Attributes("value").FirstOrDefault();
			MobileNumber = (string)xmlAppGw.Elements("Mobile").Attributes("number").FirstOrDefault();
			BoundCliOverrideNumberInOut = (string)xmlAppGw.Elements("Bound").Attributes("option").FirstOrDefault();
			BoundCliOverrideNumber = (string)xmlAppGw.Elements("Bound").Attributes("value").FirstOrDefault();
			BoundNumber = (string)xmlAppGw.Elements("Bound").Attributes("number").FirstOrDefault();
			OnCliOverrideNumberChanged();
		}
		/// <summary>
		/// Builds the acknowledgement for a server-sent SetCLIOverrideRequest.
		/// </summary>
		private void SetCliOverrideResponseXml(MUCConsumer state, int invokeId, bool result, string message)
		{
			XElement xmlResponse = new XElement("SetCLIOverrideResponse", new XElement("Result", result));
			if (!string.IsNullOrEmpty(message)) { xmlResponse.Add(new XElement("ResultText", message)); }
			XElement xmlRoot = MakeBaseMUCXml(DataContext.appgateway, invokeId);
			xmlRoot.Add(xmlResponse);
			WriteStream(state, xmlRoot.ToString(SaveOptions.DisableFormatting));
		}

		/// <summary>
		/// A null value is sent as an empty attribute. Option must not be null, because XAttribute
		/// rejects a null value.
		/// </summary>
		public bool SetMobileCliOverride(string option, string value)
		{
			return SetCliOverride(new XElement("Mobile", new XAttribute("option", option), new XAttribute("value", value ?? string.Empty)));
		}
		public IAsyncResult BeginSetMobileCliOverride(string option, string value, AsyncCallback callBack, object state)
		{
			Task<bool> task = Task<bool>.Factory.StartNew((_) => { return SetMobileCliOverride(option, value); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		public bool EndSetMobileCliOverride(IAsyncResult ar)
		{
			try
			{
				Task<bool> task = (Task<bool>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Same as SetMobileCliOverride, but it sets the Bound entry.
		/// </summary>
		public bool SetBoundCliOverride(string option, string value)
		{
			return SetCliOverride(new XElement("Bound", new XAttribute("option", option), new XAttribute("value", value ?? string.Empty)));
		}
		public IAsyncResult BeginSetBoundCliOverride(string option, string value, AsyncCallback callBack, object state)
		{
			Task<bool> task = Task<bool>.Factory.StartNew((_) => { return SetBoundCliOverride(option, value); }, state);
			if (callBack != null) { task.ContinueWith((res) => { callBack(task); }); }
			return task;
		}
		public bool EndSetBoundCliOverride(IAsyncResult ar)
		{
			try
			{
				Task<bool> task = (Task<bool>)ar;
				if (task.IsFaulted) { throw task.Exception.InnerException; }
				return task.Result;
			}
			catch (AggregateException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Shared sender for both override setters. It waits up to 30 s and returns the response's
		/// Result, or false. The properties change only when the server pushes
		/// SetCLIOverrideRequest.
		/// </summary>
		private bool SetCliOverride(XElement cliOptions)
		{
			ValidateSession();
			XElement xmlRequest = new XElement("SetCLIOverrideRequest", cliOptions);
			int invokeId = MakeInvokeId();
			XElement xmlRoot = MakeBaseMUCXml(DataContext.appgateway, invokeId);
			xmlRoot.Add(xmlRequest);
			OutstandingMUCRequest outstandingMUCRequest = _outstandingMUCRequests.AddOrUpdate(invokeId, new OutstandingMUCRequest(invokeId),
				(k, v) => new OutstandingMUCRequest(invokeId));
			WriteStream(this, xmlRoot.ToString(SaveOptions.DisableFormatting));
			if (outstandingMUCRequest.WaitEvent.Wait(TimeSpan.FromSeconds(30)) && outstandingMUCRequest.Tag != null)
			{
				XElement xmlResult = (XElement)outstandingMUCRequest.Tag;
				return (bool)xmlResult.Element("Result");
			}
			_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest);
			return false;
		}

		/// <summary>
		/// Completes SetCliOverride by invokeId; its trace text uses the same label as
		/// CliOverrideResponseXml.
		/// </summary>
		private void SetCliOverrideResponseXml(MUCConsumer state, XElement xmlAppGw, XElement xmlRoot)
		{
			int invokeId = (int)xmlRoot.Attribute("invokeId");
			OutstandingMUCRequest outstandingMUCRequest;
			if (_outstandingMUCRequests.TryRemove(invokeId, out outstandingMUCRequest))
			{
				ToTrace(System.Diagnostics.TraceLevel.Info, "CLIOverrideResponseXml - InvokeId:" + invokeId + " found in OutstandingMUCRequests");
				outstandingMUCRequest.Tag = xmlAppGw;
				outstandingMUCRequest.WaitEvent.Set();
			}
			else ToTrace(System.Diagnostics.TraceLevel.Error, "CLIOverrideResponseXml - InvokeId:" + invokeId + " not found in OutstandingMUCRequests ?");
		}
	}
}
