/*
 * Connects a logic node to a door intercom over its HTTP API and mirrors the device's log events
 * onto node outputs. A scheduler-driven poll loop starts five seconds after construction. Each
 * cycle checks the licence or trial, reads device info and event capabilities once, subscribes to
 * the log with a filter built from the enabled feature switches, and pulls new events, which
 * Events_Verarbeiten maps onto outputs. Execute sends door, display and I/O commands whenever
 * their inputs are set. Feature parameters create or drop their outputs at runtime and force a
 * resubscription, and an optional HttpListener thread hands requests to the next poll through
 * volatile fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Linq;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;

namespace evrelia.Logic.Intercom2N
{
    /// <summary>
    /// Holds all state of one node instance. The poll cycle, Execute and the ValueSet handlers all
    /// read and write these fields. The listener thread touches only _listenerLaeuft, _httpListener
    /// and the volatile pending fields.
    /// </summary>
    public class Node : LogicNodeBase
    {
        private readonly INodeContext _context;
        private readonly ITypeService _typeService;
        private readonly IPersistenceService _persistenceService;
        /// <summary>
        /// Obtained in the constructor; every poll, retry and pulse reset is timed through it.
        /// </summary>
        private ISchedulerService _scheduler;
        private bool _schedulerGestartet;
        /// <summary>
        /// True when the key is valid or the trial is still running; Execute and Pollen stop early
        /// while it is false.
        /// </summary>
        private bool _isLicensed;
        /// <summary>
        /// Cached result of the last key evaluation, so the key is not evaluated again on every
        /// Execute or poll.
        /// </summary>
        private bool _keyGueltig;
        /// <summary>
        /// Forces the very first Lizenz_Pruefen call to evaluate the key, even when LizenzKey was
        /// never set.
        /// </summary>
        private bool _lizenzNochNiePrueft = true;
        /// <summary>
        /// Time of the last key evaluation; together with LIZENZ_RETRY_SEK it throttles rechecks of
        /// a key that is present but was not accepted.
        /// </summary>
        private DateTime _letzteLizenzPruefung = DateTime.MinValue;
        private const double LIZENZ_RETRY_SEK = 60;   // nachtraeglicher Key wird nach max. 60 s erkannt
        /// <summary>
        /// Trial length in hours, measured from the persisted first start time.
        /// </summary>
        private const double TRIAL_STUNDEN = 12;
        /// <summary>
        /// Loaded once from persistence by Testzeitraum_Aktiv; _ersterStartGeladen marks that this
        /// has happened.
        /// </summary>
        private DateTime _ersterStart = DateTime.MinValue;
        private bool _ersterStartGeladen;

        /// <summary>
        /// Id from the log subscribe call. Null means the next poll must subscribe again; Toggle, a
        /// failed pull and a device startup event all clear it for that reason.
        /// </summary>
        private string _subscriptionId;
        private bool _subscribeVersucht;
        /// <summary>
        /// True right after each successful subscribe, so that the first pull's events are skipped.
        /// </summary>
        private bool _ersterPull = true;
        /// <summary>
        /// Event names listed by /api/log/caps. Null until that call succeeds; while it is null or
        /// empty, Event_Filter does not filter.
        /// </summary>
        private HashSet<string> _verfuegbareEvents;
        /// <summary>
        /// Last credential type seen (Code, RFID, Bluetooth, Fingerprint) and when it was seen;
        /// Zutrittsmethode_Ermitteln consumes it to label a following user event.
        /// </summary>
        private string _letzteMethode = "";
        private DateTime _letzteMethodeZeit = DateTime.MinValue;

        private HttpListener _httpListener;
        private Thread _listenerThread;
        /// <summary>
        /// Volatile so that the loop in Listener_Schleife, running on its own thread, sees a stop
        /// request.
        /// </summary>
        private volatile bool _listenerLaeuft;
        /// <summary>
        /// Mailbox from the listener thread to Pollen: the thread writes URL and parameter, then
        /// raises the flag; Pollen clears the flag and copies the values. Only the latest request
        /// between two polls survives.
        /// </summary>
        private volatile bool _listenerTriggerPending;
        private volatile string _listenerUrlPending = "";
        private volatile string _listenerParamPending = "";
        /// <summary>
        /// Consecutive failures counted by Fehler_Melden; any successful info, subscribe or pull
        /// response resets it to zero.
        /// </summary>
        private int _fehlerZaehler = 0;
        /// <summary>
        /// Online drops to false only on the third failure in a row, for example a failed pull, a
        /// failed resubscribe, then a curl timeout.
        /// </summary>
        private const int MAX_FEHLER_BIS_OFFLINE = 3;

        /// <summary>
        /// Mirror the feature parameters so Event_Filter can read them. _klingelAn starts true to
        /// match the KlingelAktivieren default; the rest start false.
        /// </summary>
        private bool _klingelAn = true;
        private bool _tuerAn = false;
        private bool _anrufeAn = false;
        private bool _codeAn = false;
        private bool _rfidAn = false;
        private bool _zutrittAn = false;
        private bool _bewegungAn = false;
        private bool _sabotageAn = false;
        private bool _displayAn = false;
        private bool _ioAn = false;
        private bool _tuerkontaktAn = false;

        #region Parameter

        [Parameter(DisplayOrder = 1, IsDefaultShown = true)]
        public StringValueObject IPAdresse { get; private set; }

        [Parameter(DisplayOrder = 2, IsDefaultShown = false)]
        public IntValueObject Port { get; private set; }

        [Parameter(DisplayOrder = 3, IsDefaultShown = true)]
        public StringValueObject Benutzername { get; private set; }

        [Parameter(DisplayOrder = 4, IsDefaultShown = true)]
        public StringValueObject Passwort { get; private set; }

        /// <summary>
        /// Seconds between polls; zero, negative or missing values fall back to two in
        /// Poll_Wiederholung.
        /// </summary>
        [Parameter(DisplayOrder = 5, IsDefaultShown = false)]
        public IntValueObject Abfrageintervall { get; private set; }

        /// <summary>
        /// Relay number used in the switch command sent from Execute; falls back to 1 when it has
        /// no value.
        /// </summary>
        [Parameter(DisplayOrder = 6, IsDefaultShown = false)]
        public IntValueObject SwitchNummer { get; private set; }

        /// <summary>
        /// Seconds a pulse output stays true in Impuls; values of zero or below become one second.
        /// </summary>
        [Parameter(DisplayOrder = 7, IsDefaultShown = false)]
        public IntValueObject Impulsdauer { get; private set; }

        /// <summary>
        /// Comma-separated key ids that Ist_Klingeltaste compares with the key of KeyPressed
        /// events.
        /// </summary>
        [Parameter(DisplayOrder = 8, IsDefaultShown = false)]
        public StringValueObject Klingeltasten { get; private set; }

        [Parameter(DisplayOrder = 9, IsDefaultShown = true)]
        public BoolValueObject KlingelAktivieren { get; private set; }

        [Parameter(DisplayOrder = 10, IsDefaultShown = true)]
        public BoolValueObject TuersteuerungAktivieren { get; private set; }

        [Parameter(DisplayOrder = 11, IsDefaultShown = true)]
        public BoolValueObject AnrufeAktivieren { get; private set; }

        [Parameter(DisplayOrder = 12, IsDefaultShown = true)]
        public BoolValueObject CodeschlossAktivieren { get; private set; }

        [Parameter(DisplayOrder = 13, IsDefaultShown = true)]
        public BoolValueObject RFIDAktivieren { get; private set; }

        [Parameter(DisplayOrder = 14, IsDefaultShown = true)]
        public BoolValueObject ZutrittAktivieren { get; private set; }

        [Parameter(DisplayOrder = 15, IsDefaultShown = true)]
        public BoolValueObject BewegungAktivieren { get; private set; }

        [Parameter(DisplayOrder = 16, IsDefaultShown = true)]
        public BoolValueObject SabotageAktivieren { get; private set; }

        [Parameter(DisplayOrder = 17, IsDefaultShown = true)]
        public BoolValueObject DisplayAktivieren { get; private set; }

        [Parameter(DisplayOrder = 18, IsDefaultShown = true)]
        public BoolValueObject IOErweiterung { get; private set; }

        [Parameter(DisplayOrder = 19, IsDefaultShown = true)]
        public BoolValueObject TuerkontaktAktivieren { get; private set; }

        /// <summary>
        /// Toggling it creates or removes the listener outputs and starts or stops the HTTP
        /// listener. While it is enabled but not running, Pollen starts the listener again.
        /// </summary>
        [Parameter(DisplayOrder = 20, IsDefaultShown = true)]
        public BoolValueObject ListenerAktivieren { get; private set; }

        /// <summary>
        /// Port the listener binds on every host name. It is read only when the listener starts, so
        /// a change applies after the listener is stopped and started again.
        /// </summary>
        [Parameter(DisplayOrder = 21, IsDefaultShown = false)]
        public IntValueObject ListenerPort { get; private set; }



        #endregion

        #region Input

        /// <summary>
        /// Door relay command input; it exists only while TuersteuerungAktivieren is on, otherwise
        /// it is null.
        /// </summary>
        [Input(DisplayOrder = 20, IsInput = true)]
        public BoolValueObject Tuer { get; private set; }

        /// <summary>
        /// Lizenz_Pruefen evaluates this key when it is set, on the first call, and at most once
        /// per LIZENZ_RETRY_SEK while it is not accepted.
        /// </summary>
        [Input(DisplayOrder = 25, IsInput = false, IsDefaultShown = true)]
        public StringValueObject LizenzKey { get; private set; }

        [Input(DisplayOrder = 30, IsInput = true, IsDefaultShown = true)]
        public StringValueObject DisplayText { get; private set; }

        [Input(DisplayOrder = 31, IsInput = true, IsDefaultShown = true)]
        public StringValueObject IOPortName { get; private set; }

        [Input(DisplayOrder = 32, IsInput = true, IsDefaultShown = true)]
        public BoolValueObject IOEinschalten { get; private set; }

        [Input(DisplayOrder = 33, IsInput = true, IsDefaultShown = true)]
        public BoolValueObject IOAusschalten { get; private set; }

        #endregion

        #region Output

        /// <summary>
        /// Readable description of the latest processed event, written through Klartext_Setzen.
        /// </summary>
        [Output(DisplayOrder = 40)]
        public StringValueObject Klartext { get; private set; }

        [Output(DisplayOrder = 41)]
        public StringValueObject LetzterEvent { get; private set; }

        /// <summary>
        /// Local time of the latest event, formatted dd.MM.yyyy HH:mm:ss from its utcTime seconds.
        /// </summary>
        [Output(DisplayOrder = 42, IsDefaultShown = false)]
        public StringValueObject LetzterEventZeit { get; private set; }

        /// <summary>
        /// Pulse output set true by Impuls on a matching doorbell key and reset after Impulsdauer
        /// seconds.
        /// </summary>
        [Output(DisplayOrder = 100)]
        public BoolValueObject Klingel { get; private set; }

        [Output(DisplayOrder = 101)]
        public StringValueObject KlingelNummer { get; private set; }

        [Output(DisplayOrder = 102)]
        public StringValueObject Klingeltaste { get; private set; }

        [Output(DisplayOrder = 110)]
        public BoolValueObject TuerStatus { get; private set; }

        [Output(DisplayOrder = 120)]
        public BoolValueObject AnrufAktiv { get; private set; }

        [Output(DisplayOrder = 121)]
        public BoolValueObject AnrufWaehlt { get; private set; }

        [Output(DisplayOrder = 122)]
        public BoolValueObject AnrufKlingelt { get; private set; }

        [Output(DisplayOrder = 123)]
        public BoolValueObject AnrufVerbunden { get; private set; }

        [Output(DisplayOrder = 124)]
        public BoolValueObject AnrufBeendet { get; private set; }

        [Output(DisplayOrder = 125)]
        public StringValueObject AnrufStatus { get; private set; }

        [Output(DisplayOrder = 126)]
        public StringValueObject AnrufRichtung { get; private set; }

        [Output(DisplayOrder = 127)]
        public StringValueObject AnrufGegenstelle { get; private set; }

        [Output(DisplayOrder = 130)]
        public StringValueObject LetzterCode { get; private set; }

        [Output(DisplayOrder = 131)]
        public BoolValueObject ZutrittCodeGewaehrt { get; private set; }

        [Output(DisplayOrder = 132)]
        public BoolValueObject ZutrittCodeVerweigert { get; private set; }

        [Output(DisplayOrder = 140)]
        public StringValueObject LetzteKarte { get; private set; }

        [Output(DisplayOrder = 141)]
        public BoolValueObject ZutrittRFIDGewaehrt { get; private set; }

        [Output(DisplayOrder = 142)]
        public BoolValueObject ZutrittRFIDVerweigert { get; private set; }

        [Output(DisplayOrder = 150)]
        public StringValueObject LetzterNutzer { get; private set; }

        [Output(DisplayOrder = 151)]
        public StringValueObject Zutrittsmethode { get; private set; }

        [Output(DisplayOrder = 160)]
        public BoolValueObject BewegungErkannt { get; private set; }

        [Output(DisplayOrder = 165)]
        public BoolValueObject Sabotage { get; private set; }

        [Output(DisplayOrder = 170)]
        public BoolValueObject TuerOffen { get; private set; }

        [Output(DisplayOrder = 171)]
        public BoolValueObject TuerZuLangeOffen { get; private set; }

        [Output(DisplayOrder = 172)]
        public BoolValueObject UnbefugtesOeffnen { get; private set; }

        [Output(DisplayOrder = 180)]
        public BoolValueObject IOStatus { get; private set; }

        /// <summary>
        /// Pulsed by Pollen when the listener has received a request since the last delivered one.
        /// </summary>
        [Output(DisplayOrder = 190)]
        public BoolValueObject ListenerTrigger { get; private set; }

        [Output(DisplayOrder = 191)]
        public StringValueObject ListenerURL { get; private set; }

        [Output(DisplayOrder = 192)]
        public StringValueObject ListenerParameter { get; private set; }

        /// <summary>
        /// True after a successful info, subscribe or pull; false after MAX_FEHLER_BIS_OFFLINE
        /// consecutive errors.
        /// </summary>
        [Output(DisplayOrder = 200)]
        public BoolValueObject Online { get; private set; }

        [Output(DisplayOrder = 201, IsDefaultShown = false)]
        public StringValueObject Geraetetyp { get; private set; }

        /// <summary>
        /// 0 after a successful subscribe or pull, 998 for a reported request error, 999 for an
        /// exception in Pollen, 994 when the listener could not start.
        /// </summary>
        [Output(DisplayOrder = 205, IsDefaultShown = false)]
        public IntValueObject Fehlercode { get; private set; }

        [Output(DisplayOrder = 206, IsDefaultShown = false)]
        public StringValueObject Fehlermeldung { get; private set; }

        [Input(DisplayOrder = 210, IsInput = false, IsDefaultShown = false)]
        public BoolValueObject Aktiv { get; private set; }

        [Output(DisplayOrder = 250, IsDefaultShown = true)]
        public BoolValueObject LizenzGueltig { get; private set; }
        [Output(DisplayOrder = 251, IsDefaultShown = true)]
        public StringValueObject MacAdresse { get; private set; }
        [Output(DisplayOrder = 252, IsDefaultShown = true)]
        public StringValueObject LizenzStatus { get; private set; }
        #endregion

        #region Konstruktor

        public Node(INodeContext context) : base(context)
        {
            _context = context;
            _typeService = context.GetService<ITypeService>();
            _persistenceService = context.GetService<IPersistenceService>();

            // Parameters get their defaults here. Every feature switch attaches its ValueSet
            // handler, so its outputs can be created or removed when a value arrives.
            IPAdresse = _typeService.CreateString("STRING", "IPAdresse", "");
            Port = _typeService.CreateInt("INTEGER", "Port", 80);
            Benutzername = _typeService.CreateString("STRING", "Benutzername", "");
            Passwort = _typeService.CreateString("STRING", "Passwort", "");
            Abfrageintervall = _typeService.CreateInt("INTEGER", "Abfrageintervall", 2);
            SwitchNummer = _typeService.CreateInt("INTEGER", "SwitchNummer", 1);
            Impulsdauer = _typeService.CreateInt("INTEGER", "Impulsdauer", 1);
            Klingeltasten = _typeService.CreateString("STRING", "Klingeltasten", "%1,%2,%3,%4,%5,%6");
            KlingelAktivieren = _typeService.CreateBool("BOOL", "KlingelAktivieren", true);
            KlingelAktivieren.ValueSet += KlingelAktivieren_ValueSet;
            TuersteuerungAktivieren = _typeService.CreateBool("BOOL", "TuersteuerungAktivieren", false);
            TuersteuerungAktivieren.ValueSet += TuersteuerungAktivieren_ValueSet;
            AnrufeAktivieren = _typeService.CreateBool("BOOL", "AnrufeAktivieren", false);
            AnrufeAktivieren.ValueSet += AnrufeAktivieren_ValueSet;
            CodeschlossAktivieren = _typeService.CreateBool("BOOL", "CodeschlossAktivieren", false);
            CodeschlossAktivieren.ValueSet += CodeschlossAktivieren_ValueSet;
            RFIDAktivieren = _typeService.CreateBool("BOOL", "RFIDAktivieren", false);
            RFIDAktivieren.ValueSet += RFIDAktivieren_ValueSet;
            ZutrittAktivieren = _typeService.CreateBool("BOOL", "ZutrittAktivieren", false);
            ZutrittAktivieren.ValueSet += ZutrittAktivieren_ValueSet;
            BewegungAktivieren = _typeService.CreateBool("BOOL", "BewegungAktivieren", false);
            BewegungAktivieren.ValueSet += BewegungAktivieren_ValueSet;
            SabotageAktivieren = _typeService.CreateBool("BOOL", "SabotageAktivieren", false);
            SabotageAktivieren.ValueSet += SabotageAktivieren_ValueSet;
            DisplayAktivieren = _typeService.CreateBool("BOOL", "DisplayAktivieren", false);
            DisplayAktivieren.ValueSet += DisplayAktivieren_ValueSet;
            IOErweiterung = _typeService.CreateBool("BOOL", "IOErweiterung", false);
            IOErweiterung.ValueSet += IOErweiterung_ValueSet;
            TuerkontaktAktivieren = _typeService.CreateBool("BOOL", "TuerkontaktAktivieren", false);
            TuerkontaktAktivieren.ValueSet += TuerkontaktAktivieren_ValueSet;
            ListenerAktivieren = _typeService.CreateBool("BOOL", "ListenerAktivieren", false);
            ListenerAktivieren.ValueSet += ListenerAktivieren_ValueSet;
            ListenerPort = _typeService.CreateInt("INTEGER", "ListenerPort", 8080);
            LizenzKey = _typeService.CreateString("STRING", "Lizenzschlüssel", "");

            Aktiv = _typeService.CreateBool("BINARY", "Ein / Aus", true);
            // Feature-dependent inputs start absent; the matching *_Erstellen helper creates them
            // once its switch turns on.
            Tuer = null;
            DisplayText = null;
            IOPortName = null;
            IOEinschalten = null;
            IOAusschalten = null;

            Klartext = _typeService.CreateString("STRING", "Klartext", "");
            LetzterEvent = _typeService.CreateString("STRING", "Letzter Event", "");
            LetzterEventZeit = _typeService.CreateString("STRING", "Letzter Event-Zeit", "");
            // The doorbell outputs are created up front because _klingelAn starts true;
            // Klingel_Erstellen builds the same three objects.
            Klingel = _typeService.CreateBool("BINARY", "Klingel", false);
            Klingeltaste = _typeService.CreateString("STRING", "Letzte Taste", "");
            KlingelNummer = _typeService.CreateString("STRING", "Klingel-Taste", "");
            // All other feature outputs start absent. Event handling checks each one for null
            // before writing.
            TuerStatus = null;
            AnrufAktiv = null;
            AnrufWaehlt = null;
            AnrufKlingelt = null;
            AnrufVerbunden = null;
            AnrufBeendet = null;
            AnrufStatus = null;
            AnrufRichtung = null;
            AnrufGegenstelle = null;
            LetzterCode = null;
            ZutrittCodeGewaehrt = null;
            ZutrittCodeVerweigert = null;
            LetzteKarte = null;
            ZutrittRFIDGewaehrt = null;
            ZutrittRFIDVerweigert = null;
            LetzterNutzer = null;
            Zutrittsmethode = null;
            BewegungErkannt = null;
            Sabotage = null;
            TuerOffen = null;
            TuerZuLangeOffen = null;
            UnbefugtesOeffnen = null;
            IOStatus = null;
            ListenerTrigger = null;
            ListenerURL = null;
            ListenerParameter = null;
            Online = _typeService.CreateBool("BINARY", "Online", false);
            Geraetetyp = _typeService.CreateString("STRING", "Gerätetyp", "");
            Fehlercode = _typeService.CreateInt("INTEGER", "Fehlercode", 0);
            Fehlermeldung = _typeService.CreateString("STRING", "Fehlermeldung", "");
            LizenzGueltig = _typeService.CreateBool("BOOL", "Lizenz gültig", false);
            MacAdresse = _typeService.CreateString("STRING", "MAC-Adresse", "");
            LizenzStatus = _typeService.CreateString("STRING", "Lizenz-Status", "");

            // MAC-Adresse immer anzeigen (auch ohne Lizenz), damit sie abgelesen und weitergeleitet werden kann
            MacAdresse.Value = global::Resources.A.t();
            LizenzStatus.Value = "Warte auf Lizenzschlüssel...";

            // The first poll runs five seconds after construction; Pollen schedules every later
            // poll itself. If the scheduler service cannot be obtained, the exception is swallowed
            // and no poll is scheduled.
            try
            {
                _scheduler = _context.GetService<ISchedulerService>();
                _scheduler.InvokeIn(TimeSpan.FromSeconds(5), Pollen);
                _schedulerGestartet = true;
            }
            catch { }
        }

        /// <summary>
        /// Accepts a bool or the exact string "True" as on; anything else, including lower-case
        /// "true", counts as off. Unlike Toggle, it does not clear the log subscription.
        /// </summary>
        private void ListenerAktivieren_ValueSet(object sender, ValueChangedEventArgs e)
        {
            bool aktiv = e.NewValue is bool ? (bool)e.NewValue : e.NewValue is string && (string)e.NewValue == "True";
            ListenerTrigger = aktiv ? _typeService.CreateBool("BINARY", "Listener Trigger", false) : null;
            ListenerURL = aktiv ? _typeService.CreateString("STRING", "Listener URL", "") : null;
            ListenerParameter = aktiv ? _typeService.CreateString("STRING", "Listener Parameter", "") : null;
            if (aktiv) Listener_Starten(); else Listener_Stoppen();
        }

        #endregion

        #region Execute

        /// <summary>
        /// Sends commands from the inputs. Each block acts only when its input exists and was set
        /// for this call. Nothing is sent while neither a valid key nor the trial is active.
        /// </summary>
        public override void Execute()
        {
            // Execute checks the licence itself too, so a key written to LizenzKey is evaluated
            // while its WasSet is true rather than only at the next poll.
            Lizenz_Pruefen();

            if (!_isLicensed)
            {
                return;
            }

            if (Tuer != null && Tuer.WasSet && Tuer.HasValue)
            {
                // Example: Tuer true with SwitchNummer 2 sends
                // /api/switch/ctrl?switch=2&action=on; false sends action=off.
                int switchNr = SwitchNummer.HasValue ? SwitchNummer.Value : 1;
                string action = Tuer.Value ? "on" : "off";
                Http_Anfrage($"/api/switch/ctrl?switch={switchNr}&action={action}");
                // TuerStatus follows the command whatever the request returned; a later
                // SwitchStateChanged event overwrites it with the state the device reports.
                if (TuerStatus != null) TuerStatus.Value = Tuer.Value;
            }

            if (DisplayText != null && DisplayText.WasSet && DisplayText.HasValue)
            {
                // The text is percent-encoded, so "Hallo Welt" is sent as Hallo%20Welt.
                string text = Uri.EscapeDataString(DisplayText.Value);
                Http_Anfrage($"/api/display/text?text={text}");
            }

            // Only a true value triggers a call, so these two inputs act as on and off buttons;
            // writing false to either does nothing.
            if (IOEinschalten != null && IOEinschalten.WasSet && IOEinschalten.HasValue && IOEinschalten.Value)
            {
                // Without a port name the command addresses relay1, the same default IO_Erstellen
                // gives the input.
                string port = IOPortName != null && IOPortName.HasValue ? IOPortName.Value : "relay1";
                Http_Anfrage($"/api/io/ctrl?port={port}&action=on");
                if (IOStatus != null) IOStatus.Value = true;
            }

            if (IOAusschalten != null && IOAusschalten.WasSet && IOAusschalten.HasValue && IOAusschalten.Value)
            {
                string port = IOPortName != null && IOPortName.HasValue ? IOPortName.Value : "relay1";
                Http_Anfrage($"/api/io/ctrl?port={port}&action=off");
                if (IOStatus != null) IOStatus.Value = false;
            }
        }

        #endregion

        #region Lizenzpruefung

        /// <summary>
        /// Updates _isLicensed, LizenzGueltig and LizenzStatus; called at the start of every
        /// Execute and every poll cycle.
        /// </summary>
        private void Lizenz_Pruefen()
        {
            bool hatKey = LizenzKey.HasValue && !string.IsNullOrWhiteSpace(LizenzKey.Value);

            // Example: if a key was checked at 10:00:00 and not accepted, a call at 10:00:59
            // reuses the cached result and a call at 10:01:00 or later evaluates again. An
            // accepted key is evaluated again only when LizenzKey is set again.
            bool erneutPruefen = _keyGueltig == false && hatKey &&
                (DateTime.Now - _letzteLizenzPruefung) >= TimeSpan.FromSeconds(LIZENZ_RETRY_SEK);
            if (LizenzKey.WasSet || _lizenzNochNiePrueft || erneutPruefen)
            {
                _lizenzNochNiePrueft = false;
                _letzteLizenzPruefung = DateTime.Now;
                // The key text, or an empty string when there is none, is passed to A.t, and its
                // boolean result is cached in _keyGueltig.
                _keyGueltig = global::Resources.A.t(LizenzKey.HasValue ? LizenzKey.Value : "");
            }

            // Called on every check, so the first start time is persisted even while a valid key
            // is present.
            bool testzeitraumAktiv = Testzeitraum_Aktiv();
            _isLicensed = _keyGueltig || testzeitraumAktiv;
            LizenzGueltig.Value = _isLicensed;

            if (_keyGueltig)
            {
                LizenzStatus.Value = "Lizenz gültig";
            }
            else if (testzeitraumAktiv)
            {
                // Remaining hours round up: with the first start at 10:00 and now 15:30, 12 - 5.5
                // = 6.5 is shown as noch 7 h.
                int verbleibendeH = (int)Math.Ceiling(TRIAL_STUNDEN - (DateTime.Now - _ersterStart).TotalHours);
                LizenzStatus.Value = "Testzeitraum – noch " + Math.Max(0, verbleibendeH) + " h";
            }
            else if (!hatKey)
            {
                // Reached when the trial is over and no key is present; a key that is present but
                // not accepted shows Ungültige Lizenz instead.
                LizenzStatus.Value = "Testzeitraum abgelaufen – Lizenzschlüssel erforderlich";
            }
            else
            {
                LizenzStatus.Value = "Ungültige Lizenz";
            }
        }

        /// <summary>
        /// Reads the first start time from persistence once per instance. When nothing is stored or
        /// the text does not parse, the current time is stored in round-trip format and used.
        /// </summary>
        private bool Testzeitraum_Aktiv()
        {
            if (!_ersterStartGeladen)
            {
                string gespeichert = "";
                // A failed read counts as an empty value, so a new start time is then written. If
                // the write also fails, the trial runs from this instance's start.
                try { gespeichert = _persistenceService.GetValue(this, "ErsterStart") ?? ""; } catch { }
                DateTime ersterStart;
                if (string.IsNullOrEmpty(gespeichert) || !DateTime.TryParse(gespeichert, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out ersterStart))
                {
                    ersterStart = DateTime.Now;
                    try { _persistenceService.SetValue(this, "ErsterStart", ersterStart.ToString("o")); } catch { }
                }
                _ersterStart = ersterStart;
                _ersterStartGeladen = true;
            }
            // True while less than TRIAL_STUNDEN have passed; at exactly twelve hours it is
            // already false.
            return (DateTime.Now - _ersterStart) < TimeSpan.FromHours(TRIAL_STUNDEN);
        }

        #endregion

        #region Polling

        /// <summary>
        /// One poll cycle, in a fixed order: licence, on/off and address checks, pending listener
        /// pulse, one-time device info and capabilities, subscription, pull with event processing,
        /// listener restart. Every early return schedules the next cycle first, so the loop keeps
        /// running while unlicensed, switched off or offline.
        /// </summary>
        private void Pollen()
        {
            try
            {
                Lizenz_Pruefen();
                if (!_isLicensed)
                {
                    Poll_Wiederholung();
                    return;
                }
                // Aktiv switched off or an empty IP address pauses all device traffic;
                // rescheduling continues, so traffic resumes on its own.
                if ((Aktiv.HasValue && !Aktiv.Value) || !IPAdresse.HasValue || string.IsNullOrWhiteSpace(IPAdresse.Value))
                {
                    Poll_Wiederholung();
                    return;
                }

                // The listener pulse is delivered here rather than in Listener_Schleife. A request
                // that arrives while ListenerTrigger is absent keeps the flag raised until the
                // output exists.
                if (_listenerTriggerPending && ListenerTrigger != null)
                {
                    _listenerTriggerPending = false;
                    Impuls(ListenerTrigger);
                    if (ListenerURL != null) ListenerURL.Value = _listenerUrlPending ?? "";
                    if (ListenerParameter != null) ListenerParameter.Value = _listenerParamPending ?? "";
                }

                // Responses count as successful only when they contain the exact text "success" :
                // true, with one space on each side of the colon; caps, subscribe and pull use the
                // same test. Device info is requested every cycle until Geraetetyp holds a value.
                if (string.IsNullOrEmpty(Geraetetyp.Value))
                {
                    string infoJson = Http_Anfrage("/api/system/info");
                    if (infoJson != null && infoJson.Contains("\"success\" : true"))
                    {
                        Geraetetyp.Value = Json_Wert(infoJson, "variant") ?? "2N";
                        Online.Value = true;
                        _fehlerZaehler = 0;
                    }
                }

                // Capabilities are read once per instance. After a failure they stay null and the
                // next cycle retries; until then Event_Filter sends every enabled event
                // unfiltered.
                if (_verfuegbareEvents == null)
                {
                    string capsJson = Http_Anfrage("/api/log/caps");
                    if (capsJson != null && capsJson.Contains("\"success\" : true"))
                        _verfuegbareEvents = Events_Parsen(capsJson);
                }

                // Subscribes when it has never tried or when the id was cleared. On failure
                // _subscriptionId stays null, so the condition holds again and every cycle
                // retries.
                if (!_subscribeVersucht || _subscriptionId == null)
                {
                    _subscribeVersucht = true;
                    string eventFilter = Event_Filter();
                    // Example with only the doorbell enabled:
                    // /api/log/subscribe?include=new&filter=DeviceState,KeyPressed.
                    string subJson = Http_Anfrage("/api/log/subscribe?include=new&filter=" + eventFilter);
                    if (subJson != null && subJson.Contains("\"success\" : true"))
                    {
                        // Setting _ersterPull here means the pull later in this same cycle only
                        // primes the subscription, and its events are not processed.
                        _subscriptionId = Json_Wert(subJson, "id");
                        _ersterPull = true;
                        Online.Value = true;
                        _fehlerZaehler = 0;
                        Fehlercode.Value = 0;
                        Fehlermeldung.Value = "";
                    }
                    else
                    {
                        Fehler_Melden("Log-Subscribe fehlgeschlagen");
                        Poll_Wiederholung();
                        return;
                    }
                }

                if (_subscriptionId != null)
                {
                    string pullJson = Http_Anfrage("/api/log/pull?id=" + _subscriptionId);
                    // A failed pull drops the subscription, so the next cycle subscribes afresh.
                    if (pullJson == null || !pullJson.Contains("\"success\" : true"))
                    {
                        _subscriptionId = null;
                        _subscribeVersucht = false;
                        Fehler_Melden("Log-Pull fehlgeschlagen, Subscription wird erneuert");
                        Poll_Wiederholung();
                        return;
                    }
                    Online.Value = true;
                    _fehlerZaehler = 0;
                    Fehlercode.Value = 0;
                    Fehlermeldung.Value = "";

                    // The first pull after each new subscription is discarded; from then on every
                    // pull's events go to Events_Verarbeiten.
                    if (_ersterPull) { _ersterPull = false; }
                    else { Events_Verarbeiten(pullJson); }
                }

                // Starts the listener when it is enabled but not running, for example after a
                // failed start left _listenerLaeuft false.
                if (ListenerAktivieren.HasValue && ListenerAktivieren.Value && !_listenerLaeuft)
                    Listener_Starten();
            }
            catch (Exception ex)
            {
                // Any exception in the cycle is reported as code 999 with its message; unlike
                // Fehler_Melden, it does not count toward going offline.
                Fehlercode.Value = 999;
                Fehlermeldung.Value = ex.Message;
            }
            Poll_Wiederholung();
        }

        /// <summary>
        /// Example: an Abfrageintervall of 0 or no value gives a two-second delay; 10 gives ten
        /// seconds.
        /// </summary>
        private void Poll_Wiederholung()
        {
            int intervall = Abfrageintervall.HasValue && Abfrageintervall.Value > 0 ? Abfrageintervall.Value : 2;
            _scheduler.InvokeIn(TimeSpan.FromSeconds(intervall), Pollen);
        }

        #endregion

        #region Event-Subscription

        /// <summary>
        /// Builds the comma-separated event list for the subscribe call from the feature flags.
        /// DeviceState is always requested, which lets a device startup force a resubscribe.
        /// _displayAn adds nothing. When capabilities are known, names the device does not list are
        /// dropped, DeviceState included; motion is left out, for example, when caps lack
        /// MotionDetected.
        /// </summary>
        private string Event_Filter()
        {
            List<string> events = new List<string> { "DeviceState" };
            if (_klingelAn) events.Add("KeyPressed");
            if (_tuerAn) events.Add("SwitchStateChanged");
            if (_anrufeAn) events.Add("CallStateChanged");
            if (_codeAn) events.Add("CodeEntered");
            if (_rfidAn) events.Add("CardEntered");
            if (_zutrittAn) { events.Add("UserAuthenticated"); events.Add("UserRejected"); events.Add("MobKeyEntered"); events.Add("FingerEntered"); }
            if (_bewegungAn) events.Add("MotionDetected");
            if (_sabotageAn) events.Add("TamperSwitchActivated");
            if (_tuerkontaktAn) { events.Add("DoorStateChanged"); events.Add("DoorOpenTooLong"); events.Add("UnauthorizedDoorOpen"); }
            if (_ioAn) { events.Add("InputChanged"); events.Add("OutputChanged"); }
            if (_verfuegbareEvents != null && _verfuegbareEvents.Count > 0)
                events = events.Where(e => Event_Verfuegbar(e)).ToList();
            return string.Join(",", events.ToArray());
        }

        /// <summary>
        /// Reads the first "events" array as a flat list of quoted names. Example: "events" :
        /// ["KeyPressed", "CodeEntered"] yields KeyPressed and CodeEntered. An empty array yields
        /// an empty set, which Event_Filter treats like unknown capabilities.
        /// </summary>
        private HashSet<string> Events_Parsen(string json)
        {
            HashSet<string> ergebnis = new HashSet<string>();
            int eventsPos = json.IndexOf("\"events\"");
            if (eventsPos < 0) return ergebnis;
            int start = json.IndexOf('[', eventsPos);
            int ende = json.IndexOf(']', start);
            if (start < 0 || ende < 0) return ergebnis;
            string inhalt = json.Substring(start + 1, ende - start - 1);
            foreach (string teil in inhalt.Split(','))
            {
                string name = teil.Trim().Trim('"').Trim();
                if (!string.IsNullOrEmpty(name)) ergebnis.Add(name);
            }
            return ergebnis;
        }

        /// <summary>
        /// Handles every event object of a pull response in order, so when several events of one
        /// kind arrive in one pull the outputs end with the last one's values. Every named event,
        /// handled or not, sets LetzterEvent and, if it has a numeric utcTime, LetzterEventZeit.
        /// </summary>
        private void Events_Verarbeiten(string json)
        {
            int eventsPos = json.IndexOf("\"events\"");
            if (eventsPos < 0) return;
            int arrayStart = json.IndexOf('[', eventsPos);
            if (arrayStart < 0) return;
            var eventObjekte = Json_Array_Objekte(json, arrayStart);
            foreach (var eventJson in eventObjekte)
            {
                string eventName = Json_Wert(eventJson, "event");
                if (string.IsNullOrEmpty(eventName)) continue;
                string utcTime = Json_Wert(eventJson, "utcTime");
                if (!string.IsNullOrEmpty(utcTime))
                {
                    long sekunden;
                    if (long.TryParse(utcTime, out sekunden))
                    {
                        // utcTime is Unix seconds: 0 means 01.01.1970 00:00:00 UTC, which is then
                        // converted to the host's local time.
                        DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(sekunden);
                        DateTime lokal = utc.ToLocalTime();
                        LetzterEventZeit.Value = lokal.ToString("dd.MM.yyyy HH:mm:ss");
                    }
                }
                LetzterEvent.Value = eventName;
                // params is cut out as its own object so that lookups such as state or name only
                // search inside it; parameter is null when the event has no params.
                string parameter = Json_Objekt(eventJson, "params");
                switch (eventName)
                {
                    case "KeyPressed":
                        string taste = parameter != null ? (Json_Wert(parameter, "key") ?? "") : "";
                        if (Klingeltaste != null) Klingeltaste.Value = taste;
                        // Klingeltaste always shows the pressed key; only keys in the
                        // Klingeltasten list pulse Klingel. Example: key %3 pulses Klingel, sets
                        // KlingelNummer to 3 and Klartext to Klingel: Taste 3.
                        if (Ist_Klingeltaste(taste))
                        {
                            Impuls(Klingel);
                            if (KlingelNummer != null)
                                KlingelNummer.Value = taste.TrimStart('%');
                            Klartext_Setzen("Klingel: Taste " + taste.TrimStart('%'));
                        }
                        else
                        { Klartext_Setzen("Taste " + taste); }
                        break;
                    case "CodeEntered":
                        // Recorded so that a UserAuthenticated or UserRejected event within five
                        // seconds can report Code as its method.
                        _letzteMethode = "Code";
                        _letzteMethodeZeit = DateTime.Now;
                        if (parameter != null)
                        {
                            string code = Json_Wert(parameter, "code") ?? "";
                            string codeGueltig = Json_Wert(parameter, "valid");
                            if (LetzterCode != null) LetzterCode.Value = code;
                            // Only the exact value true counts as valid; a missing or any other
                            // value is handled as rejected.
                            if (codeGueltig == "true")
                            {
                                Impuls(ZutrittCodeGewaehrt);
                                Klartext_Setzen("Code akzeptiert");
                            }
                            else
                            {
                                Impuls(ZutrittCodeVerweigert);
                                Klartext_Setzen("Code abgelehnt: " + code);
                            }
                        }
                        break;
                    case "CardEntered":
                        _letzteMethode = "RFID";
                        _letzteMethodeZeit = DateTime.Now;
                        if (parameter != null)
                        {
                            string karte = Json_Wert(parameter, "uid") ?? "";
                            string karteGueltig = Json_Wert(parameter, "valid");
                            if (LetzteKarte != null) LetzteKarte.Value = karte;
                            if (karteGueltig == "true")
                            {
                                Impuls(ZutrittRFIDGewaehrt);
                                Klartext_Setzen("RFID-Karte akzeptiert");
                            }
                            else
                            {
                                Impuls(ZutrittRFIDVerweigert);
                                Klartext_Setzen("RFID-Karte abgelehnt: " + karte);
                            }
                        }
                        break;
                    // Bluetooth and fingerprint events only record the method for a following user
                    // event; apart from LetzterEvent they set no outputs.
                    case "MobKeyEntered":
                        _letzteMethode = "Bluetooth";
                        _letzteMethodeZeit = DateTime.Now;
                        break;
                    case "FingerEntered":
                        _letzteMethode = "Fingerprint";
                        _letzteMethodeZeit = DateTime.Now;
                        break;
                    case "UserAuthenticated":
                        // Example: CardEntered followed two seconds later by UserAuthenticated
                        // with an empty name gives Klartext Zutritt: Unbekannt (RFID).
                        if (parameter != null)
                        {
                            string nutzer = Json_Wert(parameter, "name") ?? "";
                            string methode = Zutrittsmethode_Ermitteln();
                            if (LetzterNutzer != null) LetzterNutzer.Value = nutzer;
                            if (Zutrittsmethode != null) Zutrittsmethode.Value = methode;
                            Klartext_Setzen("Zutritt: " + (string.IsNullOrEmpty(nutzer) ? "Unbekannt" : nutzer) + (methode != "Unbekannt" ? " (" + methode + ")" : ""));
                        }
                        break;
                    case "UserRejected":
                        if (parameter != null)
                        {
                            string abgelehnterNutzer = Json_Wert(parameter, "name") ?? "";
                            string abgelehnteMethode = Zutrittsmethode_Ermitteln();
                            if (LetzterNutzer != null) LetzterNutzer.Value = abgelehnterNutzer;
                            if (Zutrittsmethode != null) Zutrittsmethode.Value = abgelehnteMethode;
                            Klartext_Setzen("Zutritt verweigert: " + (string.IsNullOrEmpty(abgelehnterNutzer) ? "Unbekannt" : abgelehnterNutzer) + (abgelehnteMethode != "Unbekannt" ? " (" + abgelehnteMethode + ")" : ""));
                        }
                        break;
                    case "SwitchStateChanged":
                        if (parameter != null && TuerStatus != null)
                        {
                            string schaltZustand = Json_Wert(parameter, "state");
                            // The relay state may arrive as true, on or 1; anything else,
                            // including a missing value, means off.
                            bool relaisAn = schaltZustand == "true" || schaltZustand == "on" || schaltZustand == "1";
                            TuerStatus.Value = relaisAn;
                            Klartext_Setzen("Türrelais " + (relaisAn ? "aktiviert" : "deaktiviert"));
                        }
                        break;
                    case "CallStateChanged":
                        if (parameter != null)
                        {
                            // States are compared in lower case, so Ringing matches ringing.
                            // Example: ringing sets AnrufKlingelt and AnrufAktiv true, the other
                            // three flags false, and AnrufStatus to Klingelt. An unknown state
                            // clears all flags and is shown as received.
                            string anrufZustand = (Json_Wert(parameter, "state") ?? "").ToLowerInvariant();
                            string richtung = (Json_Wert(parameter, "direction") ?? "").ToLowerInvariant();
                            string gegenstelle = Json_Wert(parameter, "peer") ?? "";
                            bool waehlt = anrufZustand == "connecting" || anrufZustand == "dialing" || anrufZustand == "setup";
                            bool klingelt = anrufZustand == "ringing" || anrufZustand == "alerting";
                            bool verbunden = anrufZustand == "connected" || anrufZustand == "active";
                            bool beendet = anrufZustand == "terminated" || anrufZustand == "disconnected" || anrufZustand == "hangup" || anrufZustand == "idle";
                            if (AnrufWaehlt != null) AnrufWaehlt.Value = waehlt;
                            if (AnrufKlingelt != null) AnrufKlingelt.Value = klingelt;
                            if (AnrufVerbunden != null) AnrufVerbunden.Value = verbunden;
                            if (AnrufBeendet != null) AnrufBeendet.Value = beendet;
                            if (AnrufAktiv != null) AnrufAktiv.Value = waehlt || klingelt || verbunden;
                            // Directions other than outgoing and incoming are passed through
                            // unchanged.
                            if (AnrufRichtung != null) AnrufRichtung.Value = richtung == "outgoing" ? "Ausgehend" : richtung == "incoming" ? "Eingehend" : richtung;
                            if (AnrufGegenstelle != null) AnrufGegenstelle.Value = gegenstelle;
                            string anrufText = waehlt ? "Wählt" : klingelt ? "Klingelt" : verbunden ? "Verbunden" : beendet ? "Beendet" : anrufZustand;
                            if (AnrufStatus != null) AnrufStatus.Value = anrufText;
                            // Klartext calls every direction other than outgoing eingehend,
                            // including an empty one.
                            Klartext_Setzen("Anruf (" + (richtung == "outgoing" ? "ausgehend" : "eingehend") + "): " + anrufText);
                        }
                        break;
                    case "MotionDetected":
                        if (parameter != null && BewegungErkannt != null)
                        {
                            string bewegungZustand = Json_Wert(parameter, "state");
                            // Only the state in counts as motion; any other value clears
                            // BewegungErkannt.
                            BewegungErkannt.Value = bewegungZustand == "in";
                            Klartext_Setzen("Bewegung " + (bewegungZustand == "in" ? "erkannt" : "beendet"));
                        }
                        break;
                    case "TamperSwitchActivated":
                        if (Sabotage != null && parameter != null)
                        {
                            string sabotageZustand = Json_Wert(parameter, "state");
                            // Tamper counts as active unless the state is out, false or inactive,
                            // so a missing or unknown state reports sabotage. An event without
                            // params sets it active as well.
                            bool sabotageAktiv = !(sabotageZustand == "out" || sabotageZustand == "false" || sabotageZustand == "inactive");
                            Sabotage.Value = sabotageAktiv;
                            Klartext_Setzen(sabotageAktiv ? "Sabotage erkannt" : "Sabotage beendet");
                        }
                        else if (Sabotage != null)
                        { Sabotage.Value = true; Klartext_Setzen("Sabotage erkannt"); }
                        break;
                    case "DoorStateChanged":
                        if (parameter != null && TuerOffen != null)
                        {
                            string tuerZustand = Json_Wert(parameter, "state");
                            // A closed door also clears TuerZuLangeOffen; no other code resets
                            // that output.
                            bool offen = tuerZustand == "open" || tuerZustand == "opened" || tuerZustand == "true";
                            TuerOffen.Value = offen;
                            if (!offen && TuerZuLangeOffen != null) TuerZuLangeOffen.Value = false;
                            Klartext_Setzen(offen ? "Tür geöffnet" : "Tür geschlossen");
                        }
                        break;
                    // Latched until a DoorStateChanged event reports the door closed.
                    case "DoorOpenTooLong":
                        if (TuerZuLangeOffen != null) TuerZuLangeOffen.Value = true;
                        Klartext_Setzen("Tür zu lange offen");
                        break;
                    // A pulse; Impuls returns at once when the door-contact outputs are absent.
                    case "UnauthorizedDoorOpen":
                        Impuls(UnbefugtesOeffnen);
                        Klartext_Setzen("Unbefugtes Öffnen");
                        break;
                    case "DeviceState":
                        // A startup state clears the id, so the next cycle subscribes again.
                        if (parameter != null && Json_Wert(parameter, "state") == "startup")
                        { _subscriptionId = null; _subscribeVersucht = false; }
                        break;
                }
            }
        }

        /// <summary>
        /// Checks a key against Klingeltasten, trimming each entry and comparing without regard to
        /// case. Example: the list %1,%2 matches %2 and " %2" but not %7 or 2. An empty or blank
        /// list accepts every non-empty key.
        /// </summary>
        private bool Ist_Klingeltaste(string taste)
        {
            if (string.IsNullOrEmpty(taste)) return false;
            string liste = Klingeltasten != null && Klingeltasten.HasValue ? Klingeltasten.Value : "";
            if (string.IsNullOrWhiteSpace(liste)) return true;
            string[] eintraege = liste.Split(',');
            for (int i = 0; i < eintraege.Length; i++)
            {
                string eintrag = eintraege[i].Trim();
                if (eintrag.Equals(taste.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private void Klartext_Setzen(string text)
        {
            if (Klartext != null) Klartext.Value = text;
        }

        /// <summary>
        /// Sets the output true and schedules a reset after Impulsdauer seconds. The reset holds
        /// the object passed in, so after a feature toggle it resets the old object, not the new
        /// one. Pulses do not merge: a second event during a pulse schedules its own reset, and the
        /// first reset still fires at its own time.
        /// </summary>
        private void Impuls(BoolValueObject ausgang)
        {
            if (ausgang == null) return;
            ausgang.Value = true;
            int dauer = Impulsdauer.HasValue && Impulsdauer.Value > 0 ? Impulsdauer.Value : 1;
            try
            {
                _scheduler.InvokeIn(TimeSpan.FromSeconds(dauer), delegate
                {
                    try { if (ausgang != null) ausgang.Value = false; } catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Returns the recorded method only if it is under five seconds old, and clears it so it is
        /// used once. Example: Code at 10:00:00 and a user event at 10:00:03 gives Code; a second
        /// user event right after gives Unbekannt.
        /// </summary>
        private string Zutrittsmethode_Ermitteln()
        {
            if (!string.IsNullOrEmpty(_letzteMethode) &&
                (DateTime.Now - _letzteMethodeZeit).TotalSeconds < 5)
            {
                string methode = _letzteMethode;
                _letzteMethode = "";
                return methode;
            }
            return "Unbekannt";
        }

        #endregion

        #region HTTP-Listener

        /// <summary>
        /// Opens an HttpListener on every host name at ListenerPort and runs Listener_Schleife on a
        /// background thread, which does not keep the process alive. Does nothing when already
        /// running. On failure it reports 994, closes the half-created listener and leaves
        /// _listenerLaeuft false, so Pollen tries again later.
        /// </summary>
        private void Listener_Starten()
        {
            if (_listenerLaeuft) return;
            int port = ListenerPort.HasValue ? ListenerPort.Value : 8080;
            try
            {
                _httpListener = new HttpListener();
                _httpListener.Prefixes.Add($"http://*:{port}/");
                _httpListener.Start();
                // The flag must be true before the thread starts, otherwise Listener_Schleife
                // would leave its loop at once.
                _listenerLaeuft = true;
                _listenerThread = new Thread(Listener_Schleife) { IsBackground = true };
                _listenerThread.Start();
            }
            catch (Exception ex)
            {
                Fehlercode.Value = 994;
                Fehlermeldung.Value = "Listener-Start fehlgeschlagen: " + ex.Message;
                _listenerLaeuft = false;
                try { if (_httpListener != null) _httpListener.Close(); } catch { }
                _httpListener = null;
            }
        }

        /// <summary>
        /// Clearing the flag ends the loop once its current request is done; Abort makes a waiting
        /// GetContext throw, so the blocked thread breaks out.
        /// </summary>
        private void Listener_Stoppen()
        {
            _listenerLaeuft = false;
            try { if (_httpListener != null) _httpListener.Abort(); } catch { }
            // Socket explizit schließen, damit der Port SOFORT wieder frei ist
            try { if (_httpListener != null) _httpListener.Close(); } catch { }
            _httpListener = null;
            _listenerThread = null;
        }

        // Finalizer: verhindert eine "verlorene" HttpListener-Instanz
        ~Node()
        {
            // Runs at garbage collection and aborts a listener that is still open.
            try
            {
                _listenerLaeuft = false;
                if (_httpListener != null) _httpListener.Abort();
            }
            catch { }
        }

        #endregion

        #region HTTP-Request

        /// <summary>
        /// Sends a GET to the device by running curl and returns the body, or null on any failure.
        /// Every failure except an empty IP address goes through Fehler_Melden and counts toward
        /// going offline. curl runs silent but prints errors (-s -S), with three seconds to connect
        /// and five in total; with a user name, --anyauth lets curl use whichever scheme the device
        /// asks for.
        /// </summary>
        private string Http_Anfrage(string path)
        {
            string ip = IPAdresse.HasValue ? IPAdresse.Value : "";
            int port = Port.HasValue ? Port.Value : 80;
            if (string.IsNullOrWhiteSpace(ip))
            {
                return null; // lokal, kein Fehler -> nicht offline
            }

            string url = $"http://{ip}:{port}{path}";

            StringBuilder args = new StringBuilder();
            args.Append("-s -S --max-time 5 --connect-timeout 3");
            string user = Benutzername.HasValue ? Benutzername.Value : "";
            string pass = Passwort.HasValue ? Passwort.Value : "";
            if (!string.IsNullOrEmpty(user))
            {
                // User and password are escaped and quoted, so spaces or quotes in them stay
                // inside one argument.
                args.Append(" --anyauth -u \"" + Argument_Maskieren(user) + ":" + Argument_Maskieren(pass) + "\"");
            }
            args.Append(" \"" + Argument_Maskieren(url) + "\"");

            try
            {
                using (Process curl = Process.Start(new ProcessStartInfo
                {
                    FileName = "curl",
                    Arguments = args.ToString(),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    CreateNoWindow = true
                }))
                {
                    // Standard output is read to the end before waiting, so a large response
                    // cannot fill the pipe and stall curl.
                    string result = curl.StandardOutput.ReadToEnd();

                    // The seven-second wait is longer than curl's own five-second --max-time, so
                    // curl normally ends first with its own exit code.
                    if (!curl.WaitForExit(7000))
                    {
                        // Prozess haengt (nicht erreichbar) -> sauber abbrechen, NICHT hängen bleiben
                        try { curl.Kill(); } catch { }
                        Fehler_Melden("curl Timeout (Prozess abgebrochen)");
                        return null;
                    }

                    if (curl.ExitCode != 0)
                    {
                        // Exit 7 = Verbindung verweigert / nicht erreichbar, Exit 28 = Timeout
                        Fehler_Melden($"curl Fehler (Exit {curl.ExitCode})");
                        return null;
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                Fehler_Melden(ex.Message);
                return null;
            }
        }

        // Maskiert einen Text für die Verwendung als Argument in einem String-Literal
        // der Argumentliste (Backslashes zuerst, dann Anführungszeichen escapen)
        private static string Argument_Maskieren(string s)
        {
            // Example: a"b\c becomes a\"b\\c; doing backslashes first keeps the backslashes added
            // before quotes from being doubled again.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Counts one failure and sets code 998 with the message; from the third consecutive
        /// failure on, Online is false. Only a successful response handled in Pollen resets the
        /// count.
        /// </summary>
        private void Fehler_Melden(string meldung)
        {
            _fehlerZaehler++;
            if (_fehlerZaehler >= MAX_FEHLER_BIS_OFFLINE) Online.Value = false;
            Fehlercode.Value = 998;
            Fehlermeldung.Value = meldung;
        }

        // JSON PARSER
        private static string Json_Wert(string json, string schluessel)
        {
            // Finds the first occurrence of the quoted key anywhere in the text, not only at top
            // level, and reads the value after the next colon. Quoted values are unescaped; others
            // run to the next comma, closing brace, bracket or newline and are trimmed. Examples:
            // "key" : "%1" gives %1, "valid" : true, gives true, and a missing key gives null.
            string suche = "\"" + schluessel + "\"";
            int pos = json.IndexOf(suche);
            if (pos < 0) return null;
            int doppelpunkt = json.IndexOf(':', pos + suche.Length);
            if (doppelpunkt < 0) return null;
            int start = doppelpunkt + 1;
            while (start < json.Length && (json[start] == ' ' || json[start] == '\t')) start++;
            if (start >= json.Length) return null;
            if (json[start] == '"')
            {
                int i = start + 1;
                StringBuilder sb = new StringBuilder();
                while (i < json.Length)
                {
                    char zeichen = json[i];
                    // A backslash as the last character is kept literally; an unknown escape keeps
                    // just the character after the backslash.
                    if (zeichen == '\\' && i + 1 < json.Length)
                    {
                        char naechstes = json[i + 1];
                        switch (naechstes)
                        {
                            case '"': sb.Append('"'); i += 2; break;
                            case '\\': sb.Append('\\'); i += 2; break;
                            case '/': sb.Append('/'); i += 2; break;
                            case 'n': sb.Append('\n'); i += 2; break;
                            case 'r': sb.Append('\r'); i += 2; break;
                            case 't': sb.Append('\t'); i += 2; break;
                            case 'b': sb.Append('\b'); i += 2; break;
                            case 'f': sb.Append('\f'); i += 2; break;
                            case 'u':
                                if (i + 5 < json.Length)
                                {
                                    int codepoint;
                                    if (int.TryParse(json.Substring(i + 2, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out codepoint))
                                    { sb.Append((char)codepoint); i += 6; }
                                    else { sb.Append(zeichen); i++; }
                                }
                                else { sb.Append(zeichen); i++; }
                                break;
                            default: sb.Append(naechstes); i += 2; break;
                        }
                    }
                    else if (zeichen == '"') { break; }
                    else { sb.Append(zeichen); i++; }
                }
                return sb.ToString();
            }
            else
            {
                // Unquoted values such as numbers, true or null come back as text, so JSON null is
                // returned as the string null.
                int ende = start;
                while (ende < json.Length && json[ende] != ',' && json[ende] != '}' && json[ende] != ']' && json[ende] != '\n') ende++;
                return json.Substring(start, ende - start).Trim();
            }
        }

        /// <summary>
        /// Returns the object after the key, braces included, by counting nesting depth from the
        /// first opening brace after the key, even when the key's own value is not an object.
        /// Example: "params" : {"a" : {"b" : 1}} returns {"a" : {"b" : 1}}. If the text ends before
        /// the depth reaches zero, the rest of the text is returned.
        /// </summary>
        private static string Json_Objekt(string json, string schluessel)
        {
            string suche = "\"" + schluessel + "\"";
            int pos = json.IndexOf(suche);
            if (pos < 0) return null;
            int start = json.IndexOf('{', pos + suche.Length);
            if (start < 0) return null;
            int tiefe = 1;
            int i = start + 1;
            while (i < json.Length && tiefe > 0)
            {
                if (json[i] == '{') tiefe++;
                else if (json[i] == '}') tiefe--;
                i++;
            }
            return json.Substring(start, i - start);
        }

        /// <summary>
        /// Collects each top-level object of the array starting at arrayStart, with the same depth
        /// counting as Json_Objekt. After each object it skips spaces and line breaks and stops at
        /// a closing bracket; otherwise it searches on for the next opening brace. Example: [{...},
        /// {...}] yields two strings.
        /// </summary>
        private static List<string> Json_Array_Objekte(string json, int arrayStart)
        {
            List<string> objekte = new List<string>();
            int pos = arrayStart + 1;
            while (pos < json.Length)
            {
                int start = json.IndexOf('{', pos);
                if (start < 0) break;
                int tiefe = 1;
                int i = start + 1;
                while (i < json.Length && tiefe > 0)
                {
                    if (json[i] == '{') tiefe++;
                    else if (json[i] == '}') tiefe--;
                    i++;
                }
                objekte.Add(json.Substring(start, i - start));
                pos = i;
                int naechstes = pos;
                while (naechstes < json.Length && (json[naechstes] == ' ' || json[naechstes] == '\n' || json[naechstes] == '\r')) naechstes++;
                if (naechstes >= json.Length || json[naechstes] == ']') break;
            }
            return objekte;
        }

        #endregion

        #region Lokalisierung

        /// <summary>
        /// Returns display names for parameters: German for language de, English for every other
        /// language and as a fallback, and the key itself when neither table has it. Example:
        /// language fr with key Abfrageintervall gives Poll Interval (seconds); an output name
        /// comes back unchanged.
        /// </summary>
        public override string Localize(string language, string key)
        {
            // Both tables are rebuilt on every call.
            var namesDe = new Dictionary<string, string>
            {
                ["IPAdresse"] = "IP-Adresse",
                ["Port"] = "Port",
                ["Benutzername"] = "Benutzername",
                ["Passwort"] = "Passwort",
                ["Abfrageintervall"] = "Abfrageintervall (Sekunden)",
                ["SwitchNummer"] = "Switch-Nummer (Türrelais)",
                ["Impulsdauer"] = "Impulsdauer (Sekunden)",
                ["Klingeltasten"] = "Klingeltasten (z.B. 1,2,3)",
                ["KlingelAktivieren"] = "Klingel aktivieren",
                ["TuersteuerungAktivieren"] = "Türsteuerung aktivieren",
                ["AnrufeAktivieren"] = "Anrufe aktivieren",
                ["CodeschlossAktivieren"] = "Codeschloss aktivieren",
                ["RFIDAktivieren"] = "RFID-Kartenleser aktivieren",
                ["ZutrittAktivieren"] = "Zutritt/Nutzer aktivieren",
                ["BewegungAktivieren"] = "Bewegungserkennung aktivieren",
                ["SabotageAktivieren"] = "Sabotagekontakt aktivieren",
                ["DisplayAktivieren"] = "Display aktivieren",
                ["IOErweiterung"] = "I/O Erweiterung aktivieren",
                ["TuerkontaktAktivieren"] = "Türkontakt aktivieren",
                ["ListenerAktivieren"] = "HTTP Listener aktivieren",
                ["ListenerPort"] = "Listener Port",
                ["Aktiv"] = "Ein / Aus"
            };

            var namesEn = new Dictionary<string, string>
            {
                ["IPAdresse"] = "IP Address",
                ["Port"] = "Port",
                ["Benutzername"] = "Username",
                ["Passwort"] = "Password",
                ["Abfrageintervall"] = "Poll Interval (seconds)",
                ["SwitchNummer"] = "Switch Number (Door Relay)",
                ["Impulsdauer"] = "Pulse Duration (seconds)",
                ["Klingeltasten"] = "Doorbell Keys (e.g. 1,2,3)",
                ["KlingelAktivieren"] = "Enable Doorbell",
                ["TuersteuerungAktivieren"] = "Enable Door Control",
                ["AnrufeAktivieren"] = "Enable Calls",
                ["CodeschlossAktivieren"] = "Enable Keypad",
                ["RFIDAktivieren"] = "Enable RFID Reader",
                ["ZutrittAktivieren"] = "Enable Access/User",
                ["BewegungAktivieren"] = "Enable Motion Detection",
                ["SabotageAktivieren"] = "Enable Tamper Contact",
                ["DisplayAktivieren"] = "Enable Display",
                ["IOErweiterung"] = "Enable I/O Extension",
                ["TuerkontaktAktivieren"] = "Enable Door Contact",
                ["ListenerAktivieren"] = "Enable HTTP Listener",
                ["ListenerPort"] = "Listener Port",
                ["Aktiv"] = "On / Off"
            };

            if (language == "de" && namesDe.ContainsKey(key))
                return namesDe[key];
            if (namesEn.ContainsKey(key))
                return namesEn[key];
            return key;
        }

        #endregion

        #region Dynamische Output-Erstellung (ValueSet-Handler)

        /// <summary>
        /// Shared body of the feature handlers. It reads the new value (a bool or the exact string
        /// True), stores it in the flag Event_Filter reads, creates or removes the outputs, and
        /// clears the subscription so the next poll subscribes with the new filter. Example:
        /// turning RFIDAktivieren on adds CardEntered to the next filter.
        /// </summary>
        private void Toggle(ValueChangedEventArgs e, ref bool schalter, Action erstellen, Action loeschen)
        {
            bool aktiv = e.NewValue is bool ? (bool)e.NewValue : e.NewValue is string && (string)e.NewValue == "True";
            // The flag is set before the outputs change and before the subscription is cleared, so
            // the next filter already sees it.
            schalter = aktiv;
            if (aktiv) erstellen(); else loeschen();
            _subscriptionId = null;
            _subscribeVersucht = false;
        }

        /// <summary>
        /// Each handler below passes its own flag and create/remove pair to Toggle; a repeated true
        /// value replaces the outputs with fresh objects.
        /// </summary>
        private void KlingelAktivieren_ValueSet(object sender, ValueChangedEventArgs e)
        {
            Toggle(e, ref _klingelAn, Klingel_Erstellen, Klingel_Loeschen);
        }

        /// <summary>
        /// Builds the same three doorbell outputs, with the same names, as the constructor.
        /// </summary>
        private void Klingel_Erstellen()
        {
            Klingel = _typeService.CreateBool("BINARY", "Klingel", false);
            Klingeltaste = _typeService.CreateString("STRING", "Letzte Taste", "");
            KlingelNummer = _typeService.CreateString("STRING", "Klingel-Taste", "");
        }

        private void Klingel_Loeschen()
        {
            Klingel = null;
            Klingeltaste = null;
            KlingelNummer = null;
        }

        private void TuersteuerungAktivieren_ValueSet(object sender, ValueChangedEventArgs e)
        {
            Toggle(e, ref _tuerAn, Tuer_Erstellen, Tuer_Loeschen);
        }

        /// <summary>
        /// Besides the status output this restores the door command input that Execute reads.
        /// </summary>
        private void Tuer_Erstellen()
        {
            Tuer = _typeService.CreateBool("BINARY", "Tür", false);
            TuerStatus = _typeService.CreateBool("BINARY", "Tür-Status", false);
        }

        private void Tuer_Loeschen()
        {
            Tuer = null;
            TuerStatus = null;
        }

        private void AnrufeAktivieren_ValueSet(object sender, ValueChangedEventArgs e)
        {
            Toggle(e, ref _anrufeAn, Anrufe_Erstellen, Anrufe_Loeschen);
        }

        private void Anrufe_Erstellen()
        {
            AnrufAktiv = _typeService.CreateBool("BINARY", "Anruf aktiv", false);
            AnrufWaehlt = _typeService.CreateBool("BINARY", "Anruf wählt", false);
            AnrufKlingelt = _typeService.CreateBool("BINARY", "Anruf klingelt", false);
            AnrufVerbunden = _typeService.CreateBool("BINARY", "Anruf verbunden", false);
            AnrufBeendet = _typeService.CreateBool("BINARY", "Anruf beendet", false);
            AnrufStatus = _typeService.CreateString("STRING", "Anruf-Status", "");
            AnrufRichtung = _typeService.CreateString("STRING", "Anruf-Richtung", "");
            AnrufGegenstelle = _typeService.CreateString("STRING", "Anruf-Gegenstelle", "");
        }

        private void Anrufe_Loeschen()
        {
            AnrufAktiv = null;
            AnrufWaehlt = null;
            AnrufKlingelt = null;
            AnrufVerbunden = null;
            AnrufBeendet = null;
            AnrufStatus = null;
            AnrufRichtung = null;
            AnrufGegenstelle = null;
        }

        private void CodeschlossAktivieren_ValueSet(object sender, ValueChangedEventArgs e)
        {
            Toggle(e, ref _codeAn, Code_Erstellen, Code_Loeschen);
        }

        private void Code_Erstellen()
        {
            LetzterCode = _typeService.CreateString("STRING", "Letzter Code", "");
            ZutrittCodeGewaehrt = _typeService.CreateBool("BINARY", "Zutritt Code gewährt", false);
            ZutrittCodeVerweigert = _typeService.CreateBool("BINARY", "Zutritt Code verweigert", false);
        }

        private void Code_Loeschen()
        {
            LetzterCode = null;
            ZutrittCodeGewaehrt = null;
            ZutrittCodeVerweigert = null;
        }

        private void RFIDAktivieren_ValueSet(object sender, ValueChangedEventArgs e)
        {
            Toggle(e, ref _rfidAn, RFID_Erstellen, RFID_Loeschen);
        }

        private void RFID_Erstellen()
        {
            LetzteKarte = _typeService.CreateString("STRING", "Letzte Karte", "");
            ZutrittRFIDGewaehrt = _typeService.CreateBool("BINARY", "Zutritt RFID gewährt", false);
            ZutrittRFIDVerweigert = _typeService.CreateBool("BINARY", "Zutritt RFID verweigert", false);
        }

        private void RFID_Loeschen()
        {
            LetzteKarte = null;
            ZutrittRFIDGewaehrt = null;
            ZutrittRFIDVerweigert = null;
        }

        private void ZutrittAktivieren_ValueSet(object sender, ValueChangedEventArgs e)
        {
            Toggle(e, ref _zutrittAn, Zutritt_Erstellen, Zutritt_Loeschen);
        }

        private void Zutritt_Erstellen()
        {
            LetzterNutzer = _typeService.CreateString("STRING", "Letzter Nutzer", "");
            Zutrittsmethode = _typeService.CreateString("STRING", "Zutrittsmethode", "");
        }

        private void Zutritt_Loeschen()
        {
            LetzterNutzer = null;
            Zutrittsmethode = null;
        }

        private void BewegungAktivieren_ValueSet(object sender, ValueChangedEventArgs e)
        {
            Toggle(e, ref _bewegungAn, Bewegung_Erstellen, Bewegung_Loeschen);
        }

        private void Bewegung_Erstellen()
        {
            BewegungErkannt = _typeService.CreateBool("BINARY", "Bewegung erkannt", false);
        }

        private void Bewegung_Loeschen()
        {
            BewegungErkannt = null;
        }

        private void SabotageAktivieren_ValueSet(object sender, ValueChangedEventArgs e)
        {
            Toggle(e, ref _sabotageAn, Sabotage_Erstellen, Sabotage_Loeschen);
        }

        private void Sabotage_Erstellen()
        {
            Sabotage = _typeService.CreateBool("BINARY", "Sabotage", false);
        }

        private void Sabotage_Loeschen()
        {
            Sabotage = null;
        }

        private void DisplayAktivieren_ValueSet(object sender, ValueChangedEventArgs e)
        {
            Toggle(e, ref _displayAn, Display_Erstellen, Display_Loeschen);
        }

        /// <summary>
        /// DisplayText is an input, and the display feature adds no events to the filter.
        /// </summary>
        private void Display_Erstellen()
        {
            DisplayText = _typeService.CreateString("STRING", "Display-Text", "");
        }

        private void Display_Loeschen()
        {
            DisplayText = null;
        }

        private void IOErweiterung_ValueSet(object sender, ValueChangedEventArgs e)
        {
            Toggle(e, ref _ioAn, IO_Erstellen, IO_Loeschen);
        }

        private void IO_Erstellen()
        {
            // The port name input starts as relay1, the same fallback Execute uses.
            IOPortName = _typeService.CreateString("STRING", "I/O Port-Name", "relay1");
            IOEinschalten = _typeService.CreateBool("BINARY", "I/O Einschalten", false);
            IOAusschalten = _typeService.CreateBool("BINARY", "I/O Ausschalten", false);
            IOStatus = _typeService.CreateBool("BINARY", "I/O Status", false);
        }

        private void IO_Loeschen()
        {
            IOPortName = null;
            IOEinschalten = null;
            IOAusschalten = null;
            IOStatus = null;
        }

        private void TuerkontaktAktivieren_ValueSet(object sender, ValueChangedEventArgs e)
        {
            Toggle(e, ref _tuerkontaktAn, Tuerkontakt_Erstellen, Tuerkontakt_Loeschen);
        }

        private void Tuerkontakt_Erstellen()
        {
            TuerOffen = _typeService.CreateBool("BINARY", "Tür offen", false);
            TuerZuLangeOffen = _typeService.CreateBool("BINARY", "Tür zu lange offen", false);
            UnbefugtesOeffnen = _typeService.CreateBool("BINARY", "Unbefugtes Öffnen", false);
        }

        private void Tuerkontakt_Loeschen()
        {
            TuerOffen = null;
            TuerZuLangeOffen = null;
            UnbefugtesOeffnen = null;
        }

        /// <summary>
        /// Called only from Event_Filter once _verfuegbareEvents is known to be non-null and
        /// non-empty; names match case-sensitively.
        /// </summary>
        private bool Event_Verfuegbar(string eventName)
        {
            return _verfuegbareEvents.Contains(eventName);
        }

        #endregion

        #region Listener-Schleife

        /// <summary>
        /// Runs on the listener thread: waits for a request, stores its path and query in the
        /// pending fields, then raises the flag. Every request gets 200 with {"success": true},
        /// whatever its method or path. Any error from GetContext, including the one Abort causes,
        /// ends the loop.
        /// </summary>
        private void Listener_Schleife()
        {
            while (_listenerLaeuft)
            {
                HttpListenerContext anfrage;
                try { anfrage = _httpListener.GetContext(); }
                catch { break; }

                try
                {
                    // Example: a request to /tuer/auf?x=1 stores /tuer/auf as the URL and ?x=1,
                    // question mark included, as the parameter; a second request before the next
                    // poll overwrites both.
                    string url = anfrage.Request.Url.AbsolutePath;
                    string parameter = anfrage.Request.Url.Query;
                    // URL and parameter are written before the flag is raised, so once Pollen sees
                    // the flag the values are already in place.
                    _listenerUrlPending = url;
                    _listenerParamPending = parameter;
                    _listenerTriggerPending = true;

                    byte[] responseBytes = Encoding.UTF8.GetBytes("{\"success\": true}");
                    anfrage.Response.ContentType = "application/json";
                    anfrage.Response.ContentLength64 = responseBytes.Length;
                    anfrage.Response.StatusCode = 200;
                    anfrage.Response.OutputStream.Write(responseBytes, 0, responseBytes.Length);
                    anfrage.Response.OutputStream.Close();
                }
                catch { }
            }
        }

        #endregion
    }
}
