#pragma warning disable 1591

using System; 
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;

using ServiceCommunicationObjects;

using Com.HP.App.HPToolkit.HPProxy;
using Com.HP.App.HPToolkit.HPStreams;
using Com.HP.App.HPTools.HPDebug;
using HPServiceCommunicator;


namespace CyvoNex
{
	/// <summary>
	/// Summary description for HPDevice.
	/// </summary>
	abstract public class HPDevice: MarshalByRefObject, IHPDevice
	{
		public event DeviceConnectionChange DeviceConnectionChangeEvent;
		
		protected string _guid;
		protected PRINTER_INFORMATION_TRANSPORT_STRUCT _transportStruct;

		protected ConnectionType _connection;
		protected string _port;
		protected string _ipAddressOfHost;

		protected bool _deviceConnected;
		protected string _emulationFolderLocation;
		protected string[] _deviceAddressList;

		// Flag indicating whether we've ever, successfully, talked to this device.  Devices are enumerated 
		// more frequently than they are discovered -- this flag allows us to avoid trying to talk to devices 
		// which we believe are existent, but are unregistered.
		protected bool _modelInfoGathered;
		protected bool _macAddressDiscovered;
		
		public bool IsRegisteredForEvents
		{
			get { return _isRegisteredForEvents; }
		}
		
		//true if registered for kick events, false otherwise
		protected bool _isRegisteredForEvents;

		// Indicates whether this device is able to receive kick events.
		protected bool _canReceiveKickEvents;
		public bool CanReceiveKickEvents
		{
			get { return _canReceiveKickEvents; }
			set { _canReceiveKickEvents = value; }
		}

		// Attributes -> system information about the printer.  Available in PRINTER_INFORMATION_TRANSPORT_STRUCT
		//  By default our CT uses 64-bit firmware.	_is64bit will allow us to generate correct setly query parser
		protected bool _is64bit;

		#region Abstract and Virtual Methods

		/*********************************************************************
		 ***   Method:      DoModelInfoGathering
		 *   Description:   Function to gather model specific Information.
		 ***
		 ***   Returns:
		 *    false:       Failure (or not implemented)
		 *    true:        Success
		 ********************************************************************/
		abstract protected bool DoModelInfoGathering();

		abstract protected string MACPing();
		abstract public bool USBPing();

		/*********************************************************************
		 ***   Method:      RegisterEventListeners
		 *   Description:   
		 ***
		 ***   Returns:
		 *    false:       Failure (or not implemented)
		 *    true:        Success
		 ********************************************************************/
		abstract public bool RegisterEventListener();
		
		/*********************************************************************
		 ***   Method:      ProcessEvents
		 *   Description:   
		 ***
		 ***   Returns:
		 *    false:       Failure (or not implemented)
		 *    true:        Success
		 ********************************************************************/		
		abstract public bool ProcessEvents();

		/*********************************************************************
		 ***   Method:      UnregisterEventListeners
		 *   Description:   
		 ***
		 ***   Returns:
		 *    false:       Failure (or not implemented)
		 *    true:        Success
		 ********************************************************************/		
		abstract public bool UnregisterEventListener();

		#endregion
		
		/***************************** Constructors *************************/
		public HPDevice(PRINTER_INFO EnumData, string IPAddressOfHost, string emulate)
		{
			 // Construction order matters. _guid is assigned before ProcessRawEnumData so the
			 // transport struct gets the same GUID. DetectConnectionType runs after it because it
			 // reads the port name from that struct. A null EnumData throws instead of building a
			 // half-initialised device.
			 DebugOutput.WriteLine("HPDevice: Constructor - Entering.", DebugOutput.TraceAlways);
			if(EnumData != null) {	
				DebugOutput.WriteLine("HPDevice: Constructor - Enum Data isn't null continue.", DebugOutput.TraceAlways);
				
				_guid = Guid.NewGuid().ToString();

				// NOTE: must come first in the constructor
				_transportStruct = ProcessRawEnumData(EnumData);				

				// Dummy variable, just runs the method to set the ConnectionType 
				// Just a note, can't use ConnectionType = DetectConnectionType(), because that does not set the transport struct
				_connection = DetectConnectionType();
				// This writes the same value back through the private setter, so _connection and
				// ConnectionType always agree.
				ConnectionType = _connection;

				_ipAddressOfHost = IPAddressOfHost;
				
				EmitEnumData();
				// A non-null folder switches every request method to file-based emulation. No
				// network or USB connection is opened while it is set.
				EmulationFolderLocation = emulate;

				DebugOutput.WriteLine("HPDevice() constructor - _is64bit = {0}", DebugOutput.TraceAlways, _is64bit.ToString());
			} else {
				DebugOutput.WriteLine("HPDevice: Constructor - Exiting.", DebugOutput.TraceAlways);
				throw new NullReferenceException("HPDevice: Constructor() - EnumData cannot be null");
			}

			DebugOutput.WriteLine("HPDevice: Constructor - Exiting.", DebugOutput.TraceAlways);
		}
		/********************************************************************/
		#region  DeviceDiscovery
		/*********************************************************************
		 ***   Method:      DeviceDiscovery
		 *   Description:   The device discovery function that is called at
		 *			service startup.
		 ***
		 ***
		 *   Returns:
		 *    Flag indication discovery successfull or failed.
		 ********************************************************************/
		public bool DeviceDiscovery()
		{			
			// Discovery has three paths. If model info was never gathered, it gathers it,
			// rediscovering first if needed. If the device is known but disconnected, it
			// rediscovers it. If it is already connected, it succeeds at once. After any path, a
			// connection event fires only when the connected state actually changes.
			DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - Entering.", DebugOutput.TraceAlways, PortName);

			// Assume we are going to fail
			bool RV = false;

			//	If the model info has never been gathered, 
			//	try and do it.  This is a likely path from startup code.
			
			if(!_modelInfoGathered) 	
			{
                        DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - gathering model info", DebugOutput.TraceAlways, PortName);

				// Success here means the device answered at its current address. Failure falls
				// through to a full discovery from the enumerated addresses and the MAC.
				if(!DoModelInfoGathering())
				{
                                     // We're here because we couldn't talk to the device.  Try to discover it again...
				     DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - discovering device.", DebugOutput.TraceAlways, PortName);

					DiscoverDevice discoverer = 
							new DiscoverDevice( this, 
								_connection, 
								PortName, 
								_transportStruct.AddressListFromEnumeration,
								MAC);

					// Discovery alone is not enough. Model info must also be gathered afterwards,
					// or the device counts as not found. A second gathering failure therefore
					// reports false even when discovery succeeded.
					RV = discoverer.Discover( );

                                        // If we are here, this means that we have model info, and the we've discovered this device
                                        // with this IP address, but we didn't have the model info.  if model info gathering fails
                                        // here, fail the discovery.

					if(RV && !DoModelInfoGathering())
						RV = false;
				}
				else
				{
					// There's a chance that this is a re-registration.  
					// (Address is the value containing the driver-supplied IP12, regardless of whether it was set.)
					AppUtilities.SetPersistedValue( PortName, "IPAddress", Address );
                         
                             DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - model info gathered", DebugOutput.TraceAlways, PortName);                         

					RV = true;
				}
			}
			else if(!_deviceConnected) 
			{

				// If we already know the IP address of this printer -- this way is more effective than trying to
				// re-discover it.  Try to discover it with the address -- if that doesn't produce any valid results,
				// assume the printer is offline.
				//
				// if all of the above fails, re-discover the printer.  If the above fails, this save a LOT of time.


                    DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - device previously discovered, but now disconnected", DebugOutput.TraceAlways, PortName);
                    DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - re-discovering device.", DebugOutput.TraceAlways, PortName);

				// Addresses learned from an earlier discovery are tried first, because that is
				// much quicker than starting from the enumeration list. The enumeration list is
				// used only when no learned addresses exist, or the list is empty.
				DiscoverDevice discoverer = 
						null;

				if((null != _deviceAddressList) && (_deviceAddressList.Length>0))
				{
					discoverer = 
						new DiscoverDevice( this, 
						_connection, 
						PortName, 
						_deviceAddressList,
						MAC
						);
				}
				else
				{
					discoverer = 
						new DiscoverDevice( this, 
						_connection, 
						PortName, 
						_transportStruct.AddressListFromEnumeration,
						MAC);
				}


				RV = discoverer.Discover( );
			}
			else
			{
				// A device already connected with model info is not contacted again. The call
				// simply confirms the existing state.
				RV = true;
			}

			// A reachable device that is not on USB gets its MAC address looked up once and persisted.
			if(RV && !_macAddressDiscovered && _connection != ConnectionType.USB && MACSet())
			{
				// The MAC is persisted under the port name. MACSet sets _macAddressDiscovered, so
				// this runs once per instance. USB devices are skipped because they have no
				// network MAC to look up.
				AppUtilities.SetPersistedValue( PortName, "MacAddress", MAC );
			}

			bool FireEvent = false;
			// Now that we've gathered the model info gathering, set our state accordingly.  This means that we're connected, and know that
			// we're connected, set to be connected.  Assume the opposite to be true, otherwise.

			ServiceCommunicator.ConnectionState State = ServiceCommunicator.ConnectionState.Disconnected;

			// Comparing with the stored flag means repeated discoveries with the same result fire
			// no event. Only a Connected↔Disconnected transition is reported.
			if(_deviceConnected != RV)
			{
				DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - discovery returned a different value than _deviceConnected flag: RV == {1}, _deviceConnected == {2}",
					DebugOutput.TraceAlways, PortName, RV.ToString(), _deviceConnected.ToString());
				FireEvent = true; // return value indicates that the device discovery has changed its state of connectivity.
				_deviceConnected = RV;
				if(RV) 
				{
					State = ServiceCommunicator.ConnectionState.Connected;
				}
				else 
				{
					State = ServiceCommunicator.ConnectionState.Disconnected;
				}

			}

			// The transport struct copy is updated on every call, so callers of
			// InternalPrinterStruct see the current state even when no event fired.
			_transportStruct.Connected = _deviceConnected;

			if(FireEvent)
			{
				DebugOutput.WriteLine("HPDevice: DeviceRediscovery({0}) - Firing ConnectionChange Event.", DebugOutput.TraceAlways, PortName);
				FireConnectionChangeEvent(_guid, State);
			}

			DebugOutput.WriteLine("HPDevice: DeviceDiscovery({0}) - Exiting.", DebugOutput.TraceAlways, PortName);
			return RV;
		}
		
		/*********************************************************************
		 ***   Method:      FireConnectionChangeEvent
		 *   Description:   Fire a connection change event, if there are 
		 *      any event listeners.
		 ***
		 ***
		 *   Returns:
		 ********************************************************************/
		
		protected void FireConnectionChangeEvent(string Guid, ServiceCommunicator.ConnectionState connectionState)
		{
			// With no subscribers the event is null, and invoking it would throw. The check makes
			// firing a no-op in that case.
			DeviceConnectionChange handler = DeviceConnectionChangeEvent;
			if((handler != null) && (handler.GetInvocationList().Length > 0)) 
			{
				handler(Guid, connectionState);
			}
		}
		
		#endregion

		/*********************************************************************
		 ***   Method:      ConnectionType property  (get)
		 *   Description:  This method gets the connection type.  In the case
		 *			of USB, the port name will contain the string "USB".
		 ***
		 *   Returns:
		 *   system/user information type
		 ********************************************************************/

		public ConnectionType ConnectionType
		{
			get
			{
				return _connection;
			}

			private set
			{
				_connection = value;
			}
		}


		/*********************************************************************
		 ***   Method:      MACSet  (public)
		 *   Description:  This method attempts to set the MAC address of the device
		 *			if it does not exist.  Returns True if the MAC is set
		 *			successfully, otherwise returns false.
		 ***
		 *   Returns:
		 *   True
		 *   False
		 ********************************************************************/
		public bool MACSet() 
		{
			DebugOutput.WriteLine("HPDevice: MACSet({0}) - Entering Method", DebugOutput.TraceAlways, PortName);

			bool RV = false;

			//This method will make a ping type call to the device to obtain the MAC address
			string pingMAC = MACPing();
			
			if (null != pingMAC)
			{
				DebugOutput.WriteLine("HPDevice: MACSet({0}) - Setting MAC to {1}", DebugOutput.TraceAlways, PortName, pingMAC);
					
				_transportStruct.MacAddress = pingMAC;
				_macAddressDiscovered = true;
				RV = true;
			}
			DebugOutput.WriteLine("HPDevice: MACSet({0}) - Exiting Method", DebugOutput.TraceAlways, PortName);
			return RV;
		}
		/*********************************************************************
		 ***   Method:      ProcessRawEnumData (protected)
		 *   Description:  This method takes the raw enumeration data passed into
		 *			the class constructor and puts it in a service communication
		 *			object structure to pass on to the main service executable
		 ***
		 *   Returns:
		 *   None.
		 ********************************************************************/
		protected PRINTER_INFORMATION_TRANSPORT_STRUCT ProcessRawEnumData(PRINTER_INFO EnumData)
		{
			DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - Entering.", DebugOutput.TraceAlways);

			PRINTER_INFORMATION_TRANSPORT_STRUCT p = new PRINTER_INFORMATION_TRANSPORT_STRUCT();

			p.GUID = _guid;
			p.Attributes = EnumData.Attributes;
			p.dwPortNum = EnumData.dwPortNum;

			// Two slots are allocated, but only the first is filled here from the enumerated
			// printer name. The second stays null.
			p.FriendlyNames = new string[2];	 // since we have no way to really track the name entries, allocate memory here.
			p.FriendlyNames[0] = EnumData.szPrinterName;

			p.IPv6Addresses = EnumData.IPv6Addresses;
			p.MacAddress = EnumData.MacAddress;
			p.szDriverName = EnumData.szDriverName;
			p.szHostName = EnumData.szHostName;
			p.AddressListFromEnumeration = EnumData.AddressList;

			DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - Before IP Addresses.", DebugOutput.TraceAlways);

			// Use persisted IP address (if set) and if we don't have a persisted IP address.  This means that
			// we didn't have a previously registered device with an IP address...just take the first IP address
			// enumerated for this device; however, do not register yet...
			string ipAddress = 	AppUtilities.GetPersistedValue(EnumData.szPortName, "IPAddress");
			
			if(null != ipAddress)  // var can be null
			{
				DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - using persisted IP address: {0}", DebugOutput.TraceAlways, ipAddress);
				p.Address =  ipAddress;
			}
			else if((null != EnumData.AddressList) && (null != p.AddressListFromEnumeration) && (p.AddressListFromEnumeration.Length>0))
			{
				DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - using first IP address from enumeration: {0}", DebugOutput.TraceAlways, p.AddressListFromEnumeration[0]);
				p.Address = p.AddressListFromEnumeration[0];
			}
			p.szPortName = EnumData.szPortName;
			p.szPrinterName = EnumData.szPrinterName;
			//Update Network Property
			if(_connection == ConnectionType.WSD || _connection == ConnectionType.NETWORK)
			{
				p.IsNetworked = true;
			}
			else
			{
				p.IsNetworked = false;
			}
			DebugOutput.WriteLine("HPDevice: ProcessRawEnumData - Exiting.", DebugOutput.TraceAlways);

			return p;
		}

		/*********************************************************************
		 ***   Method:      DetectConnectionType (protected)
		 *   Description:  This method examines the port provided by the printer
		 *			enumeration and determines the connection type.  USB, WSD
		 *			and File connections are matched by port name; any other
		 *			port is treated as a Network connection.
		 *			
		 ***
		 *   Returns:
		 *   Flag indicating which type of connection the device has.
		 ********************************************************************/
		
		protected ConnectionType DetectConnectionType() 
		{
			ConnectionType RV = ConnectionType.Unknown;
			string portName = _transportStruct.szPortName.ToLower();

			if(-1 != portName.IndexOf("usb")) {
				RV = ConnectionType.USB;
				_transportStruct.IsNetworked = false;
			} else if (-1 != portName.IndexOf("wsd")) {
				RV = ConnectionType.WSD;
				_transportStruct.IsNetworked = true;
			} else if (-1 != portName.IndexOf("file")) {
				RV = ConnectionType.FILE;
				_transportStruct.IsNetworked = false;
			} else {
				RV = ConnectionType.NETWORK;
				_transportStruct.IsNetworked = true;
			}

			return RV;
		}

		/*********************************************************************
		 ***   Method:     AddNewFriendlyName
		 *   Description:  This method actually updates a friendly name.
		 *
		 ***
		 *   Returns:
		 *   
		 ********************************************************************/
		private void AddNewFriendlyName(string newFriendly) 
		{

		}

		/*********************************************************************
		 ***   Method:      DetectInvalidIPv4Address  (protected)
		 *   Description:  This function is sometimes needed to de-activate
		 *                 nodes that should not be activated yet.  Nodes like
		 *                 the 0.0.0.0 IP that result from using USB connections
		 *                 to a non-physical port.
		 ***
		 *   Returns:
		 *   Flag indicating that the address is bad.
		 ********************************************************************/
		protected bool DetectInvalidIPv4Address()
		{
			DebugOutput.WriteLine("HPDevice: DetectInvalidIPv4Address - Entering Method", DebugOutput.TraceAlways);

			bool RV = false;

			// If this is larger than 0, then we may be here if _deviceConnected is true.
			if(_transportStruct.Address != null) {
				_transportStruct.Address = _transportStruct.Address.Trim();

				if(Address.Equals("0.0.0.0")) 
				{
					DebugOutput.WriteLine("HPDevice: DetectInvalidIPv4Address - 0.0.0.0. address detected", DebugOutput.TraceAlways);
					RV = true;
					// The placeholder address is cleared so no connection is attempted to it.
					// Network requests then try IPv6, or return no stream.
					SetAddress = null;
				}
			}
			DebugOutput.WriteLine("HPDevice: DetectInvalidIPv4Address - Exiting Method", DebugOutput.TraceAlways);

			return RV;
		}
		
		/*********************************************************************
		 ***   Method:      EmitEnumData  (protected)
		 *   Description:  This method will simply emit the enumeration data
		 *			that has been consumed by the constructor.  This is useful
		 *			for debugging situations when working with obscure printers
		 *			that either don't have drivers or drivers that aren't met the
		 *			enumeration specification.
		 ***
		 *   Returns:
		 *   None
		 ********************************************************************/
		protected void EmitEnumData()
		{
			DebugOutput.WriteLine("HPDevice: EmitEnumData - Starting the output of enum data", DebugOutput.TraceAlways);

			DebugOutput.WriteLine("HPDevice: EmitEnumData - GUID {0}",DebugOutput.TraceAlways, _transportStruct.GUID);
			DebugOutput.WriteLine("HPDevice: EmitEnumData - Attributes {0}",DebugOutput.TraceAlways,_transportStruct.Attributes);
			DebugOutput.WriteLine("HPDevice: EmitEnumData - dwPortNum {0}", DebugOutput.TraceAlways,_transportStruct.dwPortNum);
			// FriendlyNames is always allocated by ProcessRawEnumData, so indexing slot 0 is safe
			// here.
			DebugOutput.WriteLine("HPDevice: EmitEnumData - FriendlyName {0}", DebugOutput.TraceAlways,_transportStruct.FriendlyNames[0]);

			if(null != _transportStruct.IPv6Addresses) 
			{
				foreach (string ip in _transportStruct.IPv6Addresses) 
				{
					DebugOutput.WriteLine("HPDevice: EmitEnumData - IPv6Addresses {0}", DebugOutput.TraceAlways, ip);
				}
			}

			DebugOutput.WriteLine("HPDevice: EmitEnumData - MacAddress {0}",DebugOutput.TraceAlways, _transportStruct.MacAddress);
			DebugOutput.WriteLine("HPDevice: EmitEnumData - szPrinterName {0}",DebugOutput.TraceAlways,_transportStruct.szPrinterName);
			DebugOutput.WriteLine("HPDevice: EmitEnumData - szDriverName {0}",DebugOutput.TraceAlways, _transportStruct.szDriverName);
			DebugOutput.WriteLine("HPDevice: EmitEnumData - szHostName {0}",DebugOutput.TraceAlways, _transportStruct.szHostName);

			if(null != _transportStruct.AddressListFromEnumeration) 
			{

				foreach (string ip in _transportStruct.AddressListFromEnumeration) 
				{
					DebugOutput.WriteLine("HPDevice: EmitEnumData - IPv4Addresses {0}", DebugOutput.TraceAlways, ip);
				}
			}


			DebugOutput.WriteLine("HPDevice: EmitEnumData - szPortName {0}", DebugOutput.TraceAlways,_transportStruct.szPortName);
			DebugOutput.WriteLine("HPDevice: EmitEnumData - szPrinterName {0}",DebugOutput.TraceAlways,_transportStruct.szPrinterName);
			DebugOutput.WriteLine("HPDevice: EmitEnumData - Connection Type {0}",DebugOutput.TraceAlways, _connection.ToString());
			DebugOutput.WriteLine("HPDevice: EmitEnumData - Done outputting enum data",DebugOutput.TraceAlways);
		}

		/*********************************************************************
		 ***   Method:      AddressList
		 *   Description:  The list of possible IP address the localizer
		 *                 thinks that this device has.
		 ***
		 *   Returns:
		 ********************************************************************/
		public string[] AddressList
		{
			get
			{
				return _transportStruct.AddressListFromEnumeration;
			}
			set
			{
				_transportStruct.AddressListFromEnumeration = value;
			}
		}
		
		/*********************************************************************
		 ***   Method:      MAC
		 *   Description:  The MAC address of this device.
		 ***
		 *   Returns:
		 *   
		 ********************************************************************/
		public string MAC
		{
			get
			{
				return _transportStruct.MacAddress;
			}
		}

		
		/*********************************************************************
		 ***   Method:      SetAddress
		 *   Description:  Sets the network address of this device to the 
		 *                 address identified by discovery.
		 ***
		 *   Returns:
		 ********************************************************************/
		public string SetAddress
		{
			set
			{
				_transportStruct.Address = value;
			}
		}

		/*********************************************************************
		 ***   Method:      EmulationFolderLocation
		 *   Description:  temp for simulation
		 ***
		 *   Returns:
		 ********************************************************************/
		public string EmulationFolderLocation
		{
			get
			{
				return _emulationFolderLocation;
			}
			set
			{
				_emulationFolderLocation = value;
			}
		}


		/*********************************************************************
		 ***   Method:      Address
		 *   Description:  Read-only accessor (public property) for the network
		 *                 address of this device.
		 ***
		 *   Returns:
		 ********************************************************************/
		public string Address
		{
			get
			{
				return _transportStruct.Address;
			}
		}


		/*********************************************************************
		 ***   Method:      DriverName
		 *   Description:  Read-only accessor (public property) for the device
		 *                 driver name, as detected from device enumeration.
		 ***
		 *   Returns:
		 ********************************************************************/
		public string DriverName
		{
			get
			{
				return _transportStruct.szDriverName;
			}
		}


		/*********************************************************************
		 ***   Method:      HostName
		 *   Description:  Read-only accessor (public property) for the device
		 *                 host name, as detected from device enumeration.
		 ***
		 *   Returns:
		 ********************************************************************/
		public string HostName
		{
			get
			{
				return _transportStruct.szHostName;
			}
		}


		/*********************************************************************
		 ***   Method:      PortName
		 *   Description:  Read-only accessor (public property) for the device 
		 *                 port name, as detected from device enumeration.
		 ***
		 *   Returns:
		 ********************************************************************/
		public string PortName
		{
			get
			{
				return _transportStruct.szPortName;
			}
		}


		/*********************************************************************
		 ***   Method:      PrinterName
		 *   Description:  Read-only accessor (public property) for the device
		 *                 printer name.
		 ***
		 *   Returns:
		 ********************************************************************/
		public string PrinterName
		{
			get
			{
				return _transportStruct.szPrinterName;
			}
		}


		/*********************************************************************
		 ***   Method:      IPv6Addresses
		 *   Description:  Read-write accessor (public property) for the list
		 *                 of IPv6 addresses assigned to this device.
		 ***
		 *   Returns:
		 ********************************************************************/
		public string[] IPv6Addresses
		{
			get
			{
				return _transportStruct.IPv6Addresses;
			}

			set
			{
				_transportStruct.IPv6Addresses = value;
			}

		}

		/*********************************************************************
		 ***   Method:      DeviceGUID
		 *   Description:  Read-only accessor (public property) for the device
		 *                 GUID assigned by the service when this device is created.
		 ***
		 *   Returns:
		 ********************************************************************/
		public string DeviceGUID
		{
			get
			{
				return _guid;
			}
		}

		/*********************************************************************
		 ***   Method:      InternalPrinterStruct
		 *   Description:  Read-only accessor (public property) for the internal
		 *                 data structure used to represent this device internally
		 *                 to the service.
		 ***
		 *   Returns:
		 ********************************************************************/
		public PRINTER_INFORMATION_TRANSPORT_STRUCT InternalPrinterStruct
		{
			get
			{
				return _transportStruct;
			}
		}

		public string[] DeviceAddressList
		{
			get
			{
				return _deviceAddressList;
			}
			
		}

		public bool IsDeviceConnected
		{
			get
			{
				return _deviceConnected;
			}
		}

		#region deviceIO

		//-----------------------------HTTP Methods-----------------------------\\

		public DeviceResponse GetRequest(DeviceRequest Request)
		{
			DebugOutput.WriteLine("HPDevice: GetRequest - Entering Method", DebugOutput.TraceAlways);
			DebugOutput.WriteLine("HPDevice: GetRequest -- Request URI is:{0}",DebugOutput.TraceAlways,Request.RequestUri);
			DebugOutput.WriteLine("HPDevice: GetRequest -- Request password is set:{0}", DebugOutput.TraceAlways, (null != Request.Password).ToString());
			DeviceResponse RV = null;

			if (EmulationFolderLocation != null)
			{
				DebugOutput.WriteLine("HPDevice: GetRequest -- Getting request from File!", DebugOutput.TraceAlways);

				//Format the request URI that was passed into the emulator.... there should be a folder per instance of a printer...this folder should be the location that's passed
				//Also determine the device GUID from the request uri
				int indexOfLastSlash = Request.RequestUri.LastIndexOf('/');
				indexOfLastSlash++;

				int charCount = Request.RequestUri.Length - indexOfLastSlash;

				string requestFile = Request.RequestUri.Substring(indexOfLastSlash, charCount);

				string requestUri = EmulationFolderLocation + @"\" + requestFile;

				DebugOutput.WriteLine("HPDevice: GetRequest -- Request File is:{0}", DebugOutput.TraceAlways, requestUri);

				FileInfo response = new FileInfo(requestUri);
				if(response.Exists)
				{
					DebugOutput.WriteLine("HPDevice: GetRequest -- Found file that was requested, serving it back!", DebugOutput.TraceAlways);
					StreamReader FileReader = response.OpenText();
					string fileText = FileReader.ReadToEnd();
					FileReader.Close();
					FileReader.Dispose();

					// The file text is re-encoded as ASCII, so any non-ASCII character in the file
					// is not returned byte-for-byte.
					System.Text.ASCIIEncoding encoding=new System.Text.ASCIIEncoding();

					RV = new DeviceResponse(encoding.GetBytes(fileText), "200");
				}
				else
				{	//Send a 404 -return to service if we don't have an emulation file
					DebugOutput.WriteLine("HPDevice: GetRequest -- File not found, 404ing back!", DebugOutput.TraceAlways);
					// The 404 body is a single '!' byte rather than an empty array, so callers
					// always get a non-empty body.
					byte[] notFound = new byte[]{(byte)'!'};
					RV = new DeviceResponse(notFound, "404");

				}

			}
			else
			{
				HPStream ConnectionStream = null;

				//Get connection
				try
				{ 
					// A connection exception becomes a 904 response rather than propagating. A
					// null stream is also possible, for FILE or unknown connections or when no
					// address is known. In that case RV stays null and the method returns null.
					ConnectionStream = GetTreeDataBegin( Request.TimeOut );
				}
				catch (Exception ex)
				{
					DebugOutput.WriteLine("HPDevice: GetRequest - Exception connecting to device :: {0}", DebugOutput.TraceAlways, ex.Message);
					

					//Connection to printer was not succcessful
					RV = Generate904Response();
				}

				if(ConnectionStream != null)
				{
					//Get the http proxy module
					IHttpProxy httpProxy = new HttpProxy();
					HttpProxyReturnValue result = httpProxy.DoRequest(ConnectionStream, GenerateHttpGetRequest(Request));

					if(result == HttpProxyReturnValue.Success)
					{
						RV = new DeviceResponse(httpProxy.ResponseData, httpProxy.Response.ResponseCode);
						DebugOutput.WriteLine("HPDevice: GetRequest - Get Request Successful response follows :: {0}",
							DebugOutput.TraceVerbose, httpProxy.RawResponse);
					}
					else
					{
						// On a read or write failure, any partial response the proxy did receive
						// is still returned with its status. A 904 is produced only when nothing
						// arrived.
						if(result == HttpProxyReturnValue.ReadException ||
							result == HttpProxyReturnValue.WriteException)
						{
							if(httpProxy.Response != null && httpProxy.ResponseData != null)
							{
								DebugOutput.WriteLine("HPDevice: GetRequest - ReadException with partial data. NOT sending a 904 response", DebugOutput.TraceVerbose);
								RV = new DeviceResponse(httpProxy.ResponseData, httpProxy.Response.ResponseCode);
							}
							else
							{
								DebugOutput.WriteLine("HPDevice: GetRequest - ReadException with NO data. Sending a 904 response", DebugOutput.TraceVerbose);
								RV = Generate904Response();
							}
						}
						else
						{
							// Any other non-success result still has a parsed Response here. Its
							// status and data are passed through unchanged.
							RV = new DeviceResponse(httpProxy.ResponseData, httpProxy.Response.ResponseCode);
						}

						if(httpProxy.RawResponse == null)
						{
							DebugOutput.WriteLine("HPDevice: GetRequest - Get Request Failure! response data is null",
								DebugOutput.TraceVerbose);
						}
						else
						{
							DebugOutput.WriteLine("HPDevice: GetRequest - Get Request Failure! response follows :: {0}",
								DebugOutput.TraceVerbose, httpProxy.RawResponse);
						}
					}

					// The stream is closed after every request. Each call opens its own
					// connection.
					GetTreeDataEnd(ConnectionStream);
				}
			}
			// Reset the device state if the response code is 904...
			if(null != RV && 904 == (int)RV.ResponseCode)
			{
				_deviceConnected = false;
				_transportStruct.Connected = false;
			}
			
			DebugOutput.WriteLine("HPDevice: GetRequest - Exiting Method", DebugOutput.TraceAlways);
			return RV;
		}

		public ArrayList MultipleGetRequest(ArrayList Requests)
		{
			DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Entering Method", DebugOutput.TraceAlways);
			// Responses are added in request order. A 904 ends the list early, so the result can
			// be shorter than Requests.
			ArrayList RV = new ArrayList();
			HPStream ConnectionStream = null;

			int timeOut = -1;

			if (EmulationFolderLocation != null)
			{
				//Handle all the requests internally
				foreach (DeviceRequest Request in Requests)
				{
					DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Getting request from File!", DebugOutput.TraceAlways);
					if(timeOut < Request.TimeOut)
					{
						timeOut = Request.TimeOut;
					}
					//Format the request URI that was passed into the emulator.... there should be a folder per instance of a printer...this folder should be the location that's passed
					//Also determine the device GUID from the request uri
					int indexOfLastSlash = Request.RequestUri.LastIndexOf('/');
					indexOfLastSlash++;

					int charCount = Request.RequestUri.Length - indexOfLastSlash;

					string requestFile = Request.RequestUri.Substring(indexOfLastSlash, charCount);

					string requestUri = EmulationFolderLocation + @"\" + requestFile;

					DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Request File is:{0}", DebugOutput.TraceAlways, requestUri);

					FileInfo response = new FileInfo(requestUri);
					if(response.Exists)
					{
						DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- Found file that was requested, serving it back!", DebugOutput.TraceAlways);
						StreamReader FileReader = response.OpenText();
						string fileText = FileReader.ReadToEnd();
						FileReader.Close();
						FileReader.Dispose();

						System.Text.ASCIIEncoding encoding=new System.Text.ASCIIEncoding();

						RV.Add(new DeviceResponse(encoding.GetBytes(fileText), "200"));
					}
					else
					{	//Send a 404 -return to service if we don't have an emulation file
						DebugOutput.WriteLine("HPDevice: MultipleGetRequest -- File not found, 404ing back!", DebugOutput.TraceAlways);
						byte[] notFound = new byte[]{(byte)'!'};
						RV.Add(new DeviceResponse(notFound, "404"));
					}
				}
				// An empty request list in emulation returns null, not an empty list.
				if (RV.Count == 0)
					RV = null;
			}
			else
			{
				//Get connection
				try
				{
					// The first request's timeout applies to the whole batch, including any
					// reconnects. With no requests, the timeout stays -1.
					if ((null != Requests) && (Requests.Count > 0))
					{
						//get the Timeout value from 1st request
						DeviceRequest firstRequest = (DeviceRequest) Requests[0];
						if(firstRequest.TimeOut != timeOut)
						{
							timeOut = firstRequest.TimeOut;
						}
					}
					
					ConnectionStream = GetTreeDataBegin( timeOut );
				}
				catch (Exception ex)
				{
					DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Exception connecting to device :: {0}", DebugOutput.TraceAlways, ex.Message);
					
					DeviceResponse response = Generate904Response();
					RV.Add(response);
					// A failed initial connection returns a one-element list holding a 904.
					// Because ConnectionStream stays null, no request is attempted.
					_deviceConnected = false;
					_transportStruct.Connected = false;
				}

				if(ConnectionStream != null)
				{
					//Get the http proxy module
					IHttpProxy httpProxy = new HttpProxy();

					//loop through the requests and execute them one by one.  Don't bomb if there are more than 1.
					foreach(DeviceRequest request in Requests)
					{
						//Send the request
						string stringRequest = GenerateHttpGetRequest(request);
						DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Get Request sent to the device :: {0}",
							DebugOutput.TraceDebug, stringRequest);

						HttpProxyReturnValue result = httpProxy.DoRequest(ConnectionStream, stringRequest);

						// Some newer printers (such as LaserJetM3035) closes the connection after each request is handled, so open the
						// connection, if the the request had not been handled, because of the closed connection.
						if (result == HttpProxyReturnValue.SocketClosed)
						{
							try
							{
								DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Connection was closed after request, {0}.  Re-opening connection.",
									DebugOutput.TraceAlways, request.RequestUri);
	
								// After reopening, result is still SocketClosed. The branch below
								// therefore treats it like success and builds the response from
								// what the proxy returned for this request.
								GetTreeDataEnd(ConnectionStream);
								ConnectionStream = GetTreeDataBegin( timeOut );
							}
							catch (Exception ex)
							{
								DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Exception connecting to device :: {0}", DebugOutput.TraceAlways, ex.Message);
					
								DeviceResponse response = Generate904Response();

								RV.Add(response);
								_deviceConnected = false;
								_transportStruct.Connected = false;
								break;
							}
						}

						// SocketClosed is accepted here because the device answered before
						// closing. The reply in the proxy belongs to the request just sent.
						if(result == HttpProxyReturnValue.Success || result == HttpProxyReturnValue.SocketClosed)
						{
							DeviceResponse response = new DeviceResponse(httpProxy.ResponseData, httpProxy.Response.ResponseCode);

							// A 904 inside the batch stops the loop. Later requests would fail
							// against the same unreachable device.
							if(904 == (int)response.ResponseCode)
							{
								//If one fails with 904, don't try to do anymore, as we won't be able to get anymore.
								RV.Add(response);
								_deviceConnected = false;
								_transportStruct.Connected = false;
								break;
							}
							
							DebugOutput.WriteLine("HPDevice: MultipleGetRequest - HttpAction was a success", DebugOutput.TraceAlways);
							RV.Add(response);
						}
						else if(result == HttpProxyReturnValue.ReadException ||
							result == HttpProxyReturnValue.WriteException)
						{
							DeviceResponse response = Generate904Response();
							RV.Add(response);
							_deviceConnected = false;
							_transportStruct.Connected = false;
							// A transport failure ends the batch with a 904 as its last element.
							// Requests after it get no entry.
							break;
						}

						if(httpProxy.RawResponse == null)
						{
							DebugOutput.WriteLine("HPDevice: MultipleGetRequest - response data is null",
								DebugOutput.TraceVerbose);
						}
						else
						{
							DebugOutput.WriteLine("HPDevice: MultipleGetRequest - response follows :: {0}",
								DebugOutput.TraceVerbose, httpProxy.RawResponse);
						}
					}

					DebugOutput.WriteLine("HPDevice: MultipleGetRequest - closing connection.", DebugOutput.TraceAlways);
					// The stream is closed once at the end, even after a break. A stream that was
					// reopened mid-batch is the one closed.
					GetTreeDataEnd(ConnectionStream);		
					
					// An empty request list on the network path returns null.
					if (RV.Count == 0)
						RV = null;
				}
			}



			DebugOutput.WriteLine("HPDevice: MultipleGetRequest - Exiting Method", DebugOutput.TraceAlways);
			return RV;
		}

		public DeviceResponse PostRequest(DeviceRequest Request)
		{
			DebugOutput.WriteLine("HPDevice: PostRequest - Entering Method", DebugOutput.TraceAlways);
			DeviceResponse RV = null;

			if (EmulationFolderLocation != null)
			{
				DebugOutput.WriteLine("HPDevice: PostRequest -- Posting request to File!", DebugOutput.TraceAlways);
				// Emulated POST writes nothing. It answers 200 with an empty body and a fixed
				// Location of "/file/1", so callers that follow Location still get a value.
				RV = new DeviceResponse(System.Text.Encoding.ASCII.GetBytes(string.Empty), "200", "/file/1");
			}
			else
			{
				HPStream ConnectionStream = null;

				//Get connection
				try 
				{ 
					ConnectionStream = GetTreeDataBegin( Request.TimeOut );
				}
				catch (Exception ex)
				{
					DebugOutput.WriteLine("HPDevice: PostRequest - Exception connecting to device :: {0}", DebugOutput.TraceAlways, ex.Message);
					//Connection to printer was not succcessful
					RV = Generate904Response();
				}

				if(ConnectionStream != null)
				{
					IHttpProxy httpProxy = new HttpProxy();
					string proxyString = GenerateHttpPostRequest(Request);
					DebugOutput.WriteLine("HPDevice: PostRequest - Post Request sent to the device :: {0}",
						DebugOutput.TraceDebug, proxyString);

					HttpProxyReturnValue result = httpProxy.DoRequest(ConnectionStream, proxyString);

					if(result == HttpProxyReturnValue.Success)
					{
						// Only a successful POST carries the Location header through. Failure
						// responses are built without it.
						RV = new DeviceResponse(httpProxy.ResponseData, httpProxy.Response.ResponseCode, httpProxy.Location);
						DebugOutput.WriteLine("HPDevice: PostRequest - Post Request Successful response follows :: {0}",
							DebugOutput.TraceVerbose, httpProxy.RawResponse);
					}
					else
					{
						if(result == HttpProxyReturnValue.ReadException ||
							result == HttpProxyReturnValue.WriteException)
						{
							RV = Generate904Response();
						}
						else
						{
							RV = new DeviceResponse(httpProxy.ResponseData, httpProxy.Response.ResponseCode);
						}

						if(httpProxy.RawResponse == null)
						{
							DebugOutput.WriteLine("HPDevice: PostRequest - Post Request Failure! response data is null",
								DebugOutput.TraceVerbose);
						}
						else
						{
							DebugOutput.WriteLine("HPDevice: PostRequest - Post Request Failure! response follows :: {0}",
								DebugOutput.TraceVerbose, httpProxy.RawResponse);
						}
					}

					GetTreeDataEnd(ConnectionStream);
				}

				// The 904 check sits inside the device branch, so emulated responses never mark
				// the device disconnected.
				if(RV != null && 904 == (int)RV.ResponseCode)
				{
					_deviceConnected = false;
					_transportStruct.Connected = false;
				}
			}

			DebugOutput.WriteLine("HPDevice: PostRequest - Exiting Method", DebugOutput.TraceAlways);
			return RV;
		}

		public DeviceResponse PutRequest(DeviceRequest Request)
		{
			DebugOutput.WriteLine("HPDevice: PutRequest - Entering Method", DebugOutput.TraceAlways);
			DeviceResponse RV = null;

			if (EmulationFolderLocation != null)
			{
				DebugOutput.WriteLine("HPDevice: PutRequest -- Putting request to File!", DebugOutput.TraceAlways);
				DebugOutput.WriteLine("HPDevice: PutRequest -- Put request contents: ", DebugOutput.TraceAlways);
				// Emulated PUT only logs the body, and answers 200 with an empty body.
				DebugOutput.WriteLine(Request.Body , DebugOutput.TraceAlways);
				RV = new DeviceResponse(System.Text.Encoding.ASCII.GetBytes(string.Empty), "200");
			}
			else
			{
				HPStream ConnectionStream = null;

				//Get connection
				try 
				{ 
					ConnectionStream = GetTreeDataBegin( Request.TimeOut );
				}
				catch (Exception ex)
				{
					DebugOutput.WriteLine("HPDevice: PutRequest - Exception connecting to device :: {0}", DebugOutput.TraceAlways, ex.Message);
					//Connection to printer was not succcessful
					RV = Generate904Response();
				}

				if(ConnectionStream != null)
				{
					IHttpProxy httpProxy = new HttpProxy();
					string proxyString = GenerateHttpPutRequest(Request);
					DebugOutput.WriteLine("HPDevice: PutRequest - Put Request sent to the device :: {0}",
						DebugOutput.TraceDebug, proxyString);

					HttpProxyReturnValue result = httpProxy.DoRequest(ConnectionStream, proxyString);

					if(result == HttpProxyReturnValue.Success)
					{
						RV = new DeviceResponse(httpProxy.ResponseData, httpProxy.Response.ResponseCode);
						DebugOutput.WriteLine("HPDevice: PutRequest - Put Request Successful response follows :: {0}",
							DebugOutput.TraceVerbose, httpProxy.RawResponse);
					}
					else
					{
						if(result == HttpProxyReturnValue.ReadException ||
							result == HttpProxyReturnValue.WriteException)
						{
							RV = Generate904Response();
						}
						else
						{
							RV = new DeviceResponse(httpProxy.ResponseData, httpProxy.Response.ResponseCode);
						}

						if(httpProxy.RawResponse == null)
						{
							DebugOutput.WriteLine("HPDevice: PutRequest - Put Request Failure! response data is null",
								DebugOutput.TraceVerbose);
						}
						else
						{
							DebugOutput.WriteLine("HPDevice: PutRequest - Put Request Failure! response follows :: {0}",
								DebugOutput.TraceVerbose, httpProxy.RawResponse);
						}
					}

					GetTreeDataEnd(ConnectionStream);
				}
				if(RV != null && 904 == (int)RV.ResponseCode)
				{
					_deviceConnected = false;
					_transportStruct.Connected = false;
				}
			}

			
			DebugOutput.WriteLine("HPDevice: PutRequest - Exiting Method", DebugOutput.TraceAlways);
			return RV;
		}

		public DeviceResponse DeleteRequest(DeviceRequest Request)
		{
			DebugOutput.WriteLine("HPDevice: DeleteRequest - Entering Method", DebugOutput.TraceAlways);
			DeviceResponse RV = null;

			if (EmulationFolderLocation != null)
				{

				DebugOutput.WriteLine("HPDevice: DeleteRequest -- Deleting request from File!", DebugOutput.TraceAlways);
				// Emulated DELETE changes nothing on disk and always answers 200.
				RV = new DeviceResponse(System.Text.Encoding.ASCII.GetBytes(string.Empty), "200");
			}
			else
			{
				HPStream ConnectionStream = null;

				//Get connection
				try 
				{ 
					ConnectionStream = GetTreeDataBegin( Request.TimeOut );
				}
				catch (Exception ex)
				{
					DebugOutput.WriteLine("HPDevice: DeleteRequest - Exception connecting to device :: {0}", DebugOutput.TraceAlways, ex.Message);
					//Connection to printer was not succcessful
					RV = Generate904Response();
				}

				if(ConnectionStream != null)
				{
					IHttpProxy httpProxy = new HttpProxy();
					string proxyString = GenerateHttpDeleteRequest(Request);
					DebugOutput.WriteLine("HPDevice: DeleteRequest - Delete Request sent to the device :: {0}",
						DebugOutput.TraceDebug, proxyString);

					HttpProxyReturnValue result = httpProxy.DoRequest(ConnectionStream, proxyString);

					if(result == HttpProxyReturnValue.Success)
					{
						RV = new DeviceResponse(httpProxy.ResponseData, httpProxy.Response.ResponseCode);
						DebugOutput.WriteLine("HPDevice: DeleteRequest - Delete Request Successful response follows :: {0}",
							DebugOutput.TraceVerbose, httpProxy.RawResponse);
					}
					else
					{
						if(result == HttpProxyReturnValue.ReadException ||
							result == HttpProxyReturnValue.WriteException)
						{
							RV = Generate904Response();
						}
						else
						{
							RV = new DeviceResponse(httpProxy.ResponseData, httpProxy.Response.ResponseCode);
						}

						if(httpProxy.RawResponse == null)
						{
							DebugOutput.WriteLine("HPDevice: DeleteRequest - Delete Request Failure! response data is null",
								DebugOutput.TraceVerbose);
						}
						else
						{
							DebugOutput.WriteLine("HPDevice: DeleteRequest - Delete Request Failure! response follows :: {0}",
								DebugOutput.TraceVerbose, httpProxy.RawResponse);
						}
					}

					GetTreeDataEnd(ConnectionStream);
				}

				if(RV != null && 904 == (int)RV.ResponseCode)
				{
					_deviceConnected = false;
					_transportStruct.Connected = false;
				}
			}

			
			DebugOutput.WriteLine("HPDevice: DeleteRequest - Exiting Method", DebugOutput.TraceAlways);
			return RV;
		}
		#endregion

		#region protected Methods

		/*********************************************************************
		 ***   Method:       GenerateHttpGetRequest
		 *   Description:  Utility method to generate and HTTP GET
		 ***
		 *   Returns: HTTP GET request string.
		 ********************************************************************/
		private string GenerateHttpGetRequest(DeviceRequest request)
		{
			HttpRequest RV = new HttpRequest(request.RequestUri);
			RV.Method = HttpRequest.MethodFilter.GET;
			RV.Password = request.Password;
			return RV.Request;
		}

		/*********************************************************************
		 ***   Method:       GenerateHttpPostRequest
		 *   Description:  Utility method to generate and HTTP POST
		 ***
		 *   Returns: HTTP POST request string.
		 ********************************************************************/
		private string GenerateHttpPostRequest(DeviceRequest request)
		{
			HttpRequest RV = new HttpRequest(request.RequestUri);
			RV.Method = HttpRequest.MethodFilter.POST;
			RV.Password = request.Password;
			RV.Body = request.Body;
			return RV.Request;
		}

		/*********************************************************************
		 ***   Method:       GenerateHttpPutRequest
		 *   Description:  Utility method to generate and HTTP PUT
		 ***
		 *   Returns: HTTP PUT request string.
		 ********************************************************************/
		private string GenerateHttpPutRequest(DeviceRequest request)
		{
			HttpRequest RV = new HttpRequest(request.RequestUri);
			RV.Method = HttpRequest.MethodFilter.PUT;
			RV.Password = request.Password;
			RV.Body = request.Body;
			return RV.Request;
		}

		/*********************************************************************
		 ***   Method:       GenerateHttpDeleteRequest
		 *   Description:  Utility method to generate and HTTP DELETE
		 ***
		 *   Returns: HTTP DELETE request string.
		 ********************************************************************/
		private string GenerateHttpDeleteRequest(DeviceRequest request)
		{
			HttpRequest RV = new HttpRequest(request.RequestUri);
			RV.Method = HttpRequest.MethodFilter.DELETE;
			RV.Password = request.Password;
			RV.Body = request.Body;
			return RV.Request;
		}

		/*********************************************************************
		 ***   Method:      Generate904Response
		 *   Description:  Utility method to generate a response that is
		 *			known to be a failure of sorts on the service side.
		 ***
		 *   Returns:
		 *   canned response instance.
		 ********************************************************************/
		protected DeviceResponse Generate904Response()
		{
			DeviceResponse RV = null;

			// The 904 response has a null body. Callers must not assume ResponseData is non-null
			// when the code is 904.
			RV = new DeviceResponse(null, "904");

			return RV;
		}

		/*********************************************************************
		 ***   Method:        GetTreeDataBegin
		 *   Description:  This method will open the connection if the connection
		 *			stream is null.  This is an interface to open connections
		 *			based upon connection type.
		 ***
		 *   Returns:
		 *   HPStream or null on success
		 ********************************************************************/
		private HPStream GetTreeDataBegin( int timeOut )
		{
			DebugOutput.WriteLine("HPDevice: GetTreeDataBegin - Entering Method", DebugOutput.TraceAlways);

			HPStream RV;

			// USB goes through the overridable OpenUsbConnection. The base version returns null,
			// so USB requests get no stream unless a subclass overrides it.
			if(_connection == ConnectionType.USB) {
				RV = OpenUsbConnection(_transportStruct.szPortName, timeOut);
			} else if(_connection == ConnectionType.NETWORK || _connection == ConnectionType.WSD) {
				string ipAddr = null;
				// The IPv4 or persisted Address is preferred. The first IPv6 address is used only
				// when Address is null. An empty IPv6 array would throw here, and the caller turns
				// that into a 904.
				if(null != Address) 
				{
					ipAddr = Address;
				}
				else if(null != IPv6Addresses) 
				{
					ipAddr = IPv6Addresses[0]; 
				}


				if(null != ipAddr) 
				{
					RV = OpenNetworkConnection(ipAddr, _port, timeOut);
				}
				else
				{
					// A null stream with no exception means no address was known. Callers then
					// skip the request and return a null response, not a 904.
					RV = null;
				}
			} else {
				DebugOutput.WriteLine("HPDevice: GetTreeDataBegin - Exiting Method FAIL", DebugOutput.TraceAlways);

				// FILE and Unknown connections have no transport here. Requests to them return a
				// null response.
				return null;
			}

			DebugOutput.WriteLine("HPDevice: GetTreeDataBegin - Exiting Method", DebugOutput.TraceAlways);

			return RV;
		}

		/*********************************************************************
		 ***   Method:         GetTreeDataEnd
		 *   Description:  This method will close the connection if the 
		 *			connection stream is non-null.
		 ***
		 *   Returns:
		 *   Returns void.
		 ********************************************************************/
		private void GetTreeDataEnd(HPStream connectionStream)
		{	
			CloseConnection(connectionStream);
		}

		virtual protected HPStream OpenUsbConnection(string portName, int timeOut)
		{

			return null;
		}

		private HPStream OpenNetworkConnection(string ipAddr, string port, int timeOut)
		{
			DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Enter", DebugOutput.TraceAlways);
			TcpStream ConnectionStream = null;
			try
			{
				DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - ipAddr: " + ipAddr + 
					" port: " + port, DebugOutput.TraceAlways);
				// An empty port string means the default HTTP port, 80. A null port throws at the
				// Equals call, and a non-numeric port throws in int.Parse. Either exception
				// reaches the caller's catch and becomes a 904.
				if(port.Equals(string.Empty))
				{
					port = "80";
					DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Setting to default 80 port", DebugOutput.TraceAlways);
				}
				ConnectionStream = 
					new TcpStream(ipAddr, int.Parse(port), timeOut);
				DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Finshed Making the TCPStream", DebugOutput.TraceAlways);
			}
			catch(Exception ex)
			{
				DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - ERROR in making TCPStream", DebugOutput.TraceAlways);
				DebugOutput.WriteLine("HPDevice EXCEPTION: " + ex.Message, DebugOutput.TraceAlways);
				// The exception is logged and rethrown so the calling request method can produce
				// the 904 response.
				throw ex;
			}

			DebugOutput.WriteLine("HPDevice: OpenNetworkConnection - Exit", DebugOutput.TraceAlways);

			return ConnectionStream;
		}


		virtual protected void CloseConnection(HPStream connectionStream)
		{
			DebugOutput.WriteLine("HPDevice: CloseConnection - Enter", DebugOutput.TraceAlways);

			if(null != connectionStream) 
			{
				try
				{
					// Close failures are logged and swallowed, so a failed close never replaces
					// the response already built for the caller.
					connectionStream.Close();
				}
				catch(Exception ex)
				{
					DebugOutput.WriteLine("HPDevice: CloseConnection - Exception in closing connection: {0}",
						DebugOutput.TraceAlways, ex.Message);
				}
			}

			DebugOutput.WriteLine("HPDevice: CloseConnection - Exit", DebugOutput.TraceAlways);
		}
		#endregion

		public override object InitializeLifetimeService()
		{
			// Returning null gives this remoted object an unlimited lease. The service keeps it
			// alive as long as the device object is held, instead of letting remoting disconnect
			// it after the default lease time.
			return null;
		}



	}
}
