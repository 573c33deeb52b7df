using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Stubs.LogicHost;
using Xunit;

namespace Intercom2N.Tests
{
    public class NodeTests
    {
        #region Start und Lizenz

        [Fact]
        public void Start_zeigt_Beschriftungen_MAC_und_wartet_auf_Lizenzpruefung()
        {
            // A bare Host with no IP address set only shows its initial state; the temp file is
            // deleted by hand because no Aufbau owns it.
            string datei = Path.GetTempFileName();
            Host host = new Host(datei);
            Assert.Equal("Warte auf Lizenzschlüssel...", host.Node.LizenzStatus.Value);
            Assert.Equal(Resources.A.t(), host.Node.MacAdresse.Value);
            Assert.Equal("IP-Adresse", host.Node.Localize("de", "IPAdresse"));
            Assert.Equal("IP Address", host.Node.Localize("en", "IPAdresse"));
            Assert.Null(host.Eingabe_Anwenden("Abfrageintervall=7"));
            Assert.Equal(7, host.Node.Abfrageintervall.Value);
            File.Delete(datei);
        }

        [Fact]
        public void Testzeitraum_laeuft_12_Stunden_und_bleibt_beim_Neustart()
        {
            using Aufbau a = new Aufbau();
            // A fresh setup has no stored start, so the trial begins now with the full 12 hours
            // and the Node writes ErsterStart into the file.
            Assert.True(a.Node.LizenzGueltig.Value);
            Assert.Equal("Testzeitraum – noch 12 h", a.Node.LizenzStatus.Value);
            string gespeichert = File.ReadAllText(a.PersistenzDatei);
            Assert.Contains("ErsterStart=", gespeichert);

            // A second Host on the same file stands for a restart; the unchanged file content
            // shows the stored start is kept, not overwritten with the new start time.
            Host neustart = new Host(a.PersistenzDatei);
            Assert.Null(neustart.Eingabe_Anwenden("Port=1"));
            Assert.True(neustart.Node.LizenzGueltig.Value);
            Assert.Equal(gespeichert, File.ReadAllText(a.PersistenzDatei));
        }

        [Fact]
        public void Abgelaufener_Testzeitraum_sperrt_Execute_und_Abfrage_und_lehnt_Schluessel_ab()
        {
            using Aufbau a = new Aufbau(DateTime.Now.AddHours(-13));
            a.Anwenden("TuersteuerungAktivieren=true", "Tuer=true");
            a.Schritt();
            Assert.False(a.Node.LizenzGueltig.Value);
            Assert.Equal("Testzeitraum abgelaufen – Lizenzschlüssel erforderlich", a.Node.LizenzStatus.Value);
            Assert.Empty(a.Anfragen);

            // A key of this form is rejected, and the status switches from the trial message to
            // "Ungültige Lizenz".
            a.Anwenden("LizenzKey=ABCD-1234-EFGH");
            Assert.False(a.Node.LizenzGueltig.Value);
            Assert.Equal("Ungültige Lizenz", a.Node.LizenzStatus.Value);
        }

        #endregion

        #region Verbindung

        [Fact]
        public void Abfrage_holt_Info_Caps_Subscription_und_Events()
        {
            using Aufbau a = new Aufbau();
            a.Schritt();
            Assert.Equal(new[] { "/api/system/info", "/api/log/caps", "/api/log/subscribe?include=new&filter=DeviceState,KeyPressed", "/api/log/pull?id=1" }, a.Anfragen);
            Assert.True(a.Node.Online.Value);
            Assert.Equal("Intercom-Stand-in", a.Node.Geraetetyp.Value);

            // The event is only seen after the step that follows it, when the pull fetches it.
            a.Event("KeyPressed {\"key\":\"%1\"}");
            Assert.Equal("KeyPressed", a.Node.LetzterEvent.Value);
            // The time is expected as day.month.year with a four-digit year, then
            // hours:minutes:seconds.
            Assert.Matches(@"^\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d$", a.Node.LetzterEventZeit.Value);
        }

        [Fact]
        public void Unerreichbares_Geraet_meldet_998_und_geht_nach_3_Fehlern_offline()
        {
            using Aufbau a = new Aufbau();
            a.Schritt();
            a.Geraet.Stoppen();
            a.Schritt();
            Assert.Equal(998, a.Node.Fehlercode.Value);
            Assert.True(a.Node.Online.Value);
            a.Schritt();
            Assert.False(a.Node.Online.Value);
            Assert.Equal("Log-Subscribe fehlgeschlagen", a.Node.Fehlermeldung.Value);
        }

        [Fact]
        public void Fehlgeschlagener_Pull_erneuert_die_Subscription()
        {
            using Aufbau a = new Aufbau();
            a.Schritt();
            a.Geraet.Stoppen();
            a.Geraet_Starten();
            a.Schritt();
            Assert.Equal("Log-Pull fehlgeschlagen, Subscription wird erneuert", a.Node.Fehlermeldung.Value);
            a.Schritt();
            Assert.Equal(0, a.Node.Fehlercode.Value);
            a.Event("KeyPressed {\"key\":\"%1\"}");
            Assert.True(a.Node.Klingel.Value);
        }

        [Fact]
        public void Ohne_IP_Adresse_oder_ausgeschaltet_wird_nichts_gesendet()
        {
            using Aufbau a = new Aufbau();
            // An empty IP address, or Aktiv=false with a valid address, each leave the device
            // without a single request.
            a.Anwenden("IPAdresse=");
            a.Schritt();
            a.Anwenden("IPAdresse=127.0.0.1", "Aktiv=false");
            a.Schritt();
            Assert.Empty(a.Anfragen);
        }

        [Fact]
        public void DeviceState_startup_erneuert_die_Subscription()
        {
            using Aufbau a = new Aufbau();
            a.Schritt();
            // The pull fetches the startup event, and the following step subscribes again, giving
            // two subscribe requests in total.
            a.Event("DeviceState {\"state\":\"startup\"}");
            a.Schritt();
            Assert.Equal(2, a.Anfragen.Count(z => z.StartsWith("/api/log/subscribe")));
        }

        #endregion

        #region Funktionen

        [Fact]
        public void Klingeltaste_pulst_Klingel_andere_Taste_nur_Klingeltaste()
        {
            using Aufbau a = new Aufbau();
            a.Schritt();
            // Key "%2" is a bell key: Klingel pulses and KlingelNummer loses the percent sign.
            a.Event("KeyPressed {\"key\":\"%2\"}");
            Assert.True(a.Node.Klingel.Value);
            Assert.Equal("2", a.Node.KlingelNummer.Value);
            Assert.Equal("%2", a.Node.Klingeltaste.Value);
            Assert.Equal("Klingel: Taste 2", a.Node.Klartext.Value);

            // "%9" is not a bell key: Klingel stays false, and KlingelNummer still shows 2 from
            // the earlier press.
            a.Event("KeyPressed {\"key\":\"%9\"}");
            Assert.False(a.Node.Klingel.Value);
            Assert.Equal("2", a.Node.KlingelNummer.Value);
            Assert.Equal("%9", a.Node.Klingeltaste.Value);
            Assert.Equal("Taste %9", a.Node.Klartext.Value);
        }

        [Fact]
        public void Tuer_schaltet_das_Relais_und_SwitchStateChanged_setzt_den_Status()
        {
            using Aufbau a = new Aufbau();
            a.Anwenden("TuersteuerungAktivieren=true", "SwitchNummer=2");
            a.Schritt();
            // The switch command goes out during Anwenden, without a step, and TuerStatus is set
            // at once.
            a.Anwenden("Tuer=true");
            Assert.Contains("/api/switch/ctrl?switch=2&action=on", a.Anfragen);
            Assert.True(a.Node.TuerStatus.Value);

            a.Event("SwitchStateChanged {\"switch\":2,\"state\":\"off\"}");
            Assert.False(a.Node.TuerStatus.Value);
            Assert.Equal("Türrelais deaktiviert", a.Node.Klartext.Value);
        }

        [Fact]
        public void CallStateChanged_setzt_die_Anruf_Ausgaben()
        {
            using Aufbau a = new Aufbau();
            a.Anwenden("AnrufeAktivieren=true");
            a.Schritt();
            // An incoming ringing call sets AnrufAktiv and exactly one state flag, AnrufKlingelt.
            a.Event("CallStateChanged {\"state\":\"ringing\",\"direction\":\"incoming\",\"peer\":\"sip:101@tuer\"}");
            Assert.True(a.Node.AnrufAktiv.Value);
            Assert.True(a.Node.AnrufKlingelt.Value);
            Assert.False(a.Node.AnrufWaehlt.Value || a.Node.AnrufVerbunden.Value || a.Node.AnrufBeendet.Value);
            Assert.Equal("Klingelt", a.Node.AnrufStatus.Value);
            Assert.Equal("Eingehend", a.Node.AnrufRichtung.Value);
            Assert.Equal("sip:101@tuer", a.Node.AnrufGegenstelle.Value);
            Assert.Equal("Anruf (eingehend): Klingelt", a.Node.Klartext.Value);
        }

        [Fact]
        public void CodeEntered_gewaehrt_oder_verweigert_den_Zutritt()
        {
            using Aufbau a = new Aufbau();
            a.Anwenden("CodeschlossAktivieren=true");
            a.Schritt();
            a.Event("CodeEntered {\"code\":\"1234\",\"valid\":true}");
            Assert.True(a.Node.ZutrittCodeGewaehrt.Value);
            Assert.Equal("1234", a.Node.LetzterCode.Value);
            Assert.Equal("Code akzeptiert", a.Node.Klartext.Value);

            // A rejected code clears the granted flag and sets the denied flag, and the message
            // text contains the code.
            a.Event("CodeEntered {\"code\":\"9999\",\"valid\":false}");
            Assert.False(a.Node.ZutrittCodeGewaehrt.Value);
            Assert.True(a.Node.ZutrittCodeVerweigert.Value);
            Assert.Equal("Code abgelehnt: 9999", a.Node.Klartext.Value);
        }

        [Fact]
        public void CardEntered_gewaehrt_oder_verweigert_den_Zutritt()
        {
            using Aufbau a = new Aufbau();
            a.Anwenden("RFIDAktivieren=true");
            a.Schritt();
            a.Event("CardEntered {\"uid\":\"04A1B2\",\"valid\":true}");
            Assert.True(a.Node.ZutrittRFIDGewaehrt.Value);
            Assert.Equal("04A1B2", a.Node.LetzteKarte.Value);
            Assert.Equal("RFID-Karte akzeptiert", a.Node.Klartext.Value);

            // As with codes, an invalid card clears the granted flag, and the message names the
            // card's uid.
            a.Event("CardEntered {\"uid\":\"FFFF\",\"valid\":false}");
            Assert.False(a.Node.ZutrittRFIDGewaehrt.Value);
            Assert.True(a.Node.ZutrittRFIDVerweigert.Value);
            Assert.Equal("RFID-Karte abgelehnt: FFFF", a.Node.Klartext.Value);
        }

        [Fact]
        public void Nutzer_mit_vorangehender_Methode_und_ohne()
        {
            using Aufbau a = new Aufbau();
            a.Anwenden("ZutrittAktivieren=true");
            a.Schritt();
            // Both events arrive in one pull: MobKeyEntered just before the user event gives the
            // method "Bluetooth".
            a.Event("MobKeyEntered {}", "UserAuthenticated {\"name\":\"Anna\"}");
            Assert.Equal("Anna", a.Node.LetzterNutzer.Value);
            Assert.Equal("Bluetooth", a.Node.Zutrittsmethode.Value);
            Assert.Equal("Zutritt: Anna (Bluetooth)", a.Node.Klartext.Value);

            // The MobKeyEntered from the earlier pull does not carry over, so Bob's method is
            // "Unbekannt".
            a.Event("UserRejected {\"name\":\"Bob\"}");
            Assert.Equal("Bob", a.Node.LetzterNutzer.Value);
            Assert.Equal("Unbekannt", a.Node.Zutrittsmethode.Value);
            Assert.Equal("Zutritt verweigert: Bob", a.Node.Klartext.Value);
        }

        [Fact]
        public void MotionDetected_setzt_BewegungErkannt()
        {
            using Aufbau a = new Aufbau();
            a.Anwenden("BewegungAktivieren=true");
            a.Schritt();
            // "in" sets the flag and "out" clears it again.
            a.Event("MotionDetected {\"state\":\"in\"}");
            Assert.True(a.Node.BewegungErkannt.Value);
            a.Event("MotionDetected {\"state\":\"out\"}");
            Assert.False(a.Node.BewegungErkannt.Value);
        }

        [Fact]
        public void TamperSwitchActivated_setzt_und_loescht_Sabotage()
        {
            using Aufbau a = new Aufbau();
            a.Anwenden("SabotageAktivieren=true");
            a.Schritt();
            a.Event("TamperSwitchActivated {\"state\":\"in\"}");
            Assert.True(a.Node.Sabotage.Value);
            a.Event("TamperSwitchActivated {\"state\":\"out\"}");
            Assert.False(a.Node.Sabotage.Value);
            Assert.Equal("Sabotage beendet", a.Node.Klartext.Value);
        }

        [Fact]
        public void DisplayText_wird_auf_dem_Display_gezeigt()
        {
            using Aufbau a = new Aufbau();
            a.Anwenden("DisplayAktivieren=true", "DisplayText=Bitte warten & läuten");
            Assert.Contains("Display: Bitte warten & läuten", a.Anfragen);
        }

        [Fact]
        public void IO_Port_ein_und_ausschalten()
        {
            using Aufbau a = new Aufbau();
            // Switching on and off each send the port name from IOPortName, and IOStatus follows
            // the last command without a step.
            a.Anwenden("IOErweiterung=true", "IOPortName=relay2", "IOEinschalten=true");
            Assert.Contains("/api/io/ctrl?port=relay2&action=on", a.Anfragen);
            Assert.True(a.Node.IOStatus.Value);
            a.Anwenden("IOAusschalten=true");
            Assert.Contains("/api/io/ctrl?port=relay2&action=off", a.Anfragen);
            Assert.False(a.Node.IOStatus.Value);
        }

        [Fact]
        public void Tuerkontakt_offen_zu_lange_offen_geschlossen_und_unbefugt()
        {
            using Aufbau a = new Aufbau();
            a.Anwenden("TuerkontaktAktivieren=true");
            a.Schritt();
            // Opened and too-long arrive in the same pull and set both flags.
            a.Event("DoorStateChanged {\"state\":\"opened\"}", "DoorOpenTooLong {}");
            Assert.True(a.Node.TuerOffen.Value);
            Assert.True(a.Node.TuerZuLangeOffen.Value);

            // "closed" clears both door flags, and UnauthorizedDoorOpen sets its flag; the next
            // step has no events and clears the flag again.
            a.Event("DoorStateChanged {\"state\":\"closed\"}", "UnauthorizedDoorOpen {}");
            Assert.False(a.Node.TuerOffen.Value);
            Assert.False(a.Node.TuerZuLangeOffen.Value);
            Assert.True(a.Node.UnbefugtesOeffnen.Value);
            a.Schritt();
            Assert.False(a.Node.UnbefugtesOeffnen.Value);
        }

        [Fact]
        public async Task Listener_beantwortet_Anfragen_und_pulst_beim_naechsten_Abruf()
        {
            using Aufbau a = new Aufbau();
            // The listener runs on its own free port; the caller gets a fixed JSON body right
            // away, but the trigger, path and query only appear after the next step.
            int port = Aufbau.Freier_Port();
            a.Anwenden("ListenerPort=" + port, "ListenerAktivieren=true");
            string antwort = await new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/klingel?taste=1");
            Assert.Equal("{\"success\": true}", antwort);
            a.Schritt();
            Assert.True(a.Node.ListenerTrigger.Value);
            Assert.Equal("/klingel", a.Node.ListenerURL.Value);
            Assert.Equal("?taste=1", a.Node.ListenerParameter.Value);
            // Switching the listener off at the end frees its port before the setup is disposed.
            a.Anwenden("ListenerAktivieren=false");
        }

        [Fact]
        public void Listener_auf_belegtem_Port_meldet_994()
        {
            using Aufbau a = new Aufbau();
            // The port is taken by another socket on all interfaces, so enabling the listener
            // there gives error code 994 while the setting is applied.
            TcpListener belegt = new TcpListener(IPAddress.Any, Aufbau.Freier_Port());
            belegt.Start();
            a.Anwenden("ListenerPort=" + ((IPEndPoint)belegt.LocalEndpoint).Port, "ListenerAktivieren=true");
            Assert.Equal(994, a.Node.Fehlercode.Value);
            belegt.Stop();
        }

        [Fact]
        public void Features_erzeugen_und_entfernen_Ports_und_erneuern_den_Filter()
        {
            using Aufbau a = new Aufbau();
            a.Schritt();
            // Ports exist only while their feature is on: AnrufAktiv appears and Klingel
            // disappears as the settings are applied. The subscribe filter changes only at the
            // next step, to DeviceState plus CallStateChanged.
            Assert.Null(a.Node.AnrufAktiv);
            a.Anwenden("AnrufeAktivieren=true", "KlingelAktivieren=false");
            Assert.NotNull(a.Node.AnrufAktiv);
            Assert.Null(a.Node.Klingel);
            a.Schritt();
            Assert.Equal("/api/log/subscribe?include=new&filter=DeviceState,CallStateChanged", a.Anfragen.Last(z => z.StartsWith("/api/log/subscribe")));
        }

        #endregion
    }
}
