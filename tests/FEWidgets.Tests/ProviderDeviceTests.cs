/*
 * Checks the provider's system values, registry watches, sound profile and radios by writing
 * registry values and matching the calls and dialogs the movie records. Field initializers save
 * the rotation angle, the sound mode and whether System\GDI existed. Dispose restores those and
 * deletes the test's own key. Events that must not arrive are checked with a marker value: it is
 * changed after the others, and once its event is seen the missing events are counted with Events.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace FEWidgets.Tests
{
    /// <summary>
    /// FECommandProvider's system values and events, sound profile and radios, over the device's
    /// registry (values this process writes are seen by the watchers at their next poll).
    /// </summary>
    public class ProviderDeviceTests : IDisposable
    {
        const string Rotation = @"HKEY_LOCAL_MACHINE\System\GDI\Rotation";
        /// <summary>
        /// A key of the tests' own, deleted whole in Dispose, holding the Watched and Marker
        /// values.
        /// </summary>
        const string Key = @"HKEY_CURRENT_USER\Software\FEWidgetsProviderTests";
        const string Sound = @"HKEY_CURRENT_USER\ControlPanel\Notifications\ShellOverrides";
        /// <summary>
        /// Null when the value or its key is missing, which Restore takes to mean "delete".
        /// </summary>
        readonly object angle = Registry.GetValue(Rotation, "Angle", null);
        readonly object mode = Registry.GetValue(Sound, "Mode", null);
        /// <summary>
        /// Recorded so Dispose removes System\GDI only when writing Angle created it.
        /// </summary>
        readonly bool hadGdi = Registry.LocalMachine.OpenSubKey(@"System\GDI") != null;

        public void Dispose()
        {
            Restore(Rotation, "Angle", angle);
            if (!hadGdi)
                Registry.LocalMachine.DeleteSubKeyTree(@"System\GDI", false);
            Restore(Sound, "Mode", mode);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\FEWidgetsProviderTests", false);
        }

        static void Restore(string key, string name, object value)
        {
            if (value != null)
                Registry.SetValue(key, name, value);
            else
                using (RegistryKey k = (key.StartsWith("HKEY_LOCAL_MACHINE") ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(key.Substring(key.IndexOf('\\') + 1), true))
                    if (k != null)
                        k.DeleteValue(name, false);
        }

        static List<string> Events(Surface s, string name)
        {
            // The trailing tab makes the name match in full, so one event name cannot match
            // another that only begins with it.
            return s.Calls.FindAll(c => c.StartsWith("CallFunction RaiseEvent(" + name + "\t"));
        }

        /// <summary>Changes a watched marker value and waits for its event: the poller has passed.</summary>
        static void Mark(Surface s, string markerEvent, int n)
        {
            // The tests set Marker to 0 before the run and pass 1 here, so the value really
            // changes.
            Registry.SetValue(Key, "Marker", n);
            Assert.True(s.Called(ProviderRun.Event(markerEvent, n.ToString())));
        }

        [Fact]
        public void SystemAndRegistryValuesRaiseEventsWhileSubscribed()
        {
            Registry.SetValue(Rotation, "Angle", 90);
            Registry.SetValue(Key, "Watched", 1);
            Registry.SetValue(Key, "Marker", 0);
            // "Rotation" is not a property name: GET_SYS_VALUE sets nothing and shows a dialog,
            // and subscribing to it shows another.
            using (Surface s = ProviderRun.Run("GET_SYS_VALUE DisplayRotation,_root.angle", "GET_SYS_VALUE Rotation,_root.bad",
                "STATUS_EVENT_SUSCRIBE DisplayRotation", "STATUS_EVENT_SUSCRIBE Rotation",
                "REG_EVENT_SUSCRIBE " + Key + ",Watched,_root.ev", "REG_EVENT_SUSCRIBE " + Key + ",Marker,_root.marker"))
            {
                Assert.True(s.Called(ProviderRun.Done));
                Assert.Equal("90", ProviderRun.Variable(s, "_root.angle"));
                Assert.Null(ProviderRun.Variable(s, "_root.bad"));
                Assert.True(Dialogs.Shown("GET_SYS_VALUE: Invalid Property"));
                Assert.True(Dialogs.Shown("Suscription: Invalid Property"));
                // REG_EVENT_SUSCRIBE puts the name of the event it will raise into the given
                // variable; the two watched values get different names.
                string ev = ProviderRun.Variable(s, "_root.ev"), marker = ProviderRun.Variable(s, "_root.marker");
                Assert.EndsWith("Changed", ev);
                Assert.NotEqual(ev, marker);

                Registry.SetValue(Rotation, "Angle", 180);
                Registry.SetValue(Key, "Watched", 2);
                // Each event carries the new value as text.
                Assert.True(s.Called(ProviderRun.Event("DisplayRotationChanged", "180")));
                Assert.True(s.Called(ProviderRun.Event(ev, "2")));

                // Registry watches are unsubscribed by their event name, not by key and value.
                s.Play("STATUS_EVENT_UNSUSCRIBE DisplayRotation", "REG_EVENT_UNSUSCRIBE " + ev, "STATUS_EVENT_UNSUSCRIBE Rotation",
                    "GET_SYS_VALUE DisplayRotation,_root.unsubscribed");
                Assert.True(s.Called("SetVariable _root.unsubscribed = 180"));
                // Unsubscribing an unknown property names it in the dialog, unlike the subscribe
                // dialog.
                Assert.True(Dialogs.Shown("UnSuscribe: Invalid Property: Rotation"));
                Registry.SetValue(Rotation, "Angle", 270);
                Registry.SetValue(Key, "Watched", 3);
                // Once the marker's event arrives, one event each shows the writes of 270 and 3
                // raised nothing.
                Mark(s, marker, 1);
                Assert.Single(Events(s, "DisplayRotationChanged"));
                Assert.Single(Events(s, ev));
            }
        }

        [Fact]
        public void EventSubscriptionsAreCountedAndTheLastOneEndsThem()
        {
            Registry.SetValue(Rotation, "Angle", 0);
            Registry.SetValue(Key, "Watched", 1);
            Registry.SetValue(Key, "Marker", 0);
            // The lower-case name counts as the same property: one unsubscribe later does not end
            // the events.
            using (Surface s = ProviderRun.Run("STATUS_EVENT_SUSCRIBE DisplayRotation", "STATUS_EVENT_SUSCRIBE displayrotation",
                "REG_EVENT_SUSCRIBE " + Key + ",Watched,_root.ev1", "REG_EVENT_SUSCRIBE " + Key + ",Watched,_root.ev2",
                "REG_EVENT_SUSCRIBE " + Key + ",Marker,_root.marker"))
            {
                Assert.True(s.Called(ProviderRun.Done));
                string ev = ProviderRun.Variable(s, "_root.ev1"), marker = ProviderRun.Variable(s, "_root.marker");
                // The same key and value give the same event name.
                Assert.Equal(ev, ProviderRun.Variable(s, "_root.ev2"));

                // READ_REG of a missing key answers empty; waiting for that answer shows both
                // unsubscribes have played, yet events still come because one subscription each
                // remains.
                s.Play("STATUS_EVENT_UNSUSCRIBE DisplayRotation", "REG_EVENT_UNSUSCRIBE " + ev, "READ_REG HKLM\\Software\\NoSuchKey,Value,_root.once");
                Assert.True(s.Called("SetVariable _root.once = "));
                Registry.SetValue(Rotation, "Angle", 90);
                Registry.SetValue(Key, "Watched", 2);
                Assert.True(s.Called(ProviderRun.Event("DisplayRotationChanged", "90")));
                Assert.True(s.Called(ProviderRun.Event(ev, "2")));

                // The second unsubscribe of each ends its events.
                s.Play("STATUS_EVENT_UNSUSCRIBE DisplayRotation", "REG_EVENT_UNSUSCRIBE " + ev, "READ_REG HKLM\\Software\\NoSuchKey,Value,_root.twice");
                Assert.True(s.Called("SetVariable _root.twice = "));
                Registry.SetValue(Rotation, "Angle", 180);
                Registry.SetValue(Key, "Watched", 3);
                Mark(s, marker, 1);
                Assert.Single(Events(s, "DisplayRotationChanged"));
                Assert.Single(Events(s, ev));
            }
        }

        [Fact]
        public void SoundProfileIsSetReadAndAnnounced()
        {
            // Mode 0 reads as "On".
            Registry.SetValue(Sound, "Mode", 0);
            // "vibrate" is accepted in any case and read back as "Vibrate"; "Loud" is refused with
            // a dialog and leaves Vibrate in place.
            using (Surface s = ProviderRun.Run("GET_SOUND_PROFILE _root.s0", "SET_SOUND_PROFILE vibrate", "GET_SOUND_PROFILE _root.s1",
                "SET_SOUND_PROFILE Loud", "GET_SOUND_PROFILE _root.s2"))
            {
                Assert.True(s.Called(ProviderRun.Done));
                Assert.Equal("On", ProviderRun.Variable(s, "_root.s0"));
                Assert.Equal("Vibrate", ProviderRun.Variable(s, "_root.s1"));
                Assert.Equal("Vibrate", ProviderRun.Variable(s, "_root.s2"));
                Assert.True(Dialogs.Shown("SET_SOUND_PROFILE: Invalid Property"));
                // Setting the profile raises SoundProfileChanged with the mode number: Vibrate is
                // 1, None is 2.
                Assert.True(s.Called(ProviderRun.Event("SoundProfileChanged", "1")));

                s.Play("SET_SOUND_PROFILE None", "GET_SOUND_PROFILE _root.s3");
                Assert.True(s.Called("SetVariable _root.s3 = None"));
                Assert.True(s.Called(ProviderRun.Event("SoundProfileChanged", "2")));
                // A write made outside the movie is also announced, once the watcher polls.
                Registry.SetValue(Sound, "Mode", 0);
                Assert.True(s.Called(ProviderRun.Event("SoundProfileChanged", "0")));
                // Any other mode is Off.
                Registry.SetValue(Sound, "Mode", 3);
                s.Play("GET_SOUND_PROFILE _root.s4");
                Assert.True(s.Called("SetVariable _root.s4 = Off"));
            }
        }

        [Fact]
        public void RadiosAreSwitchedAndReadByTheirLetters()
        {
            // Radios are P, B and W; "on" and "off" are taken in any case ("ON"), but the letter
            // must be upper case: "w,on" leaves W off, and X is refused by GET.
            using (Surface s = ProviderRun.Run("SET_RADIO_STATUS P,on", "SET_RADIO_STATUS B,off", "SET_RADIO_STATUS W,on",
                "GET_RADIO_STATUS P,_root.p1", "GET_RADIO_STATUS B,_root.b1", "GET_RADIO_STATUS W,_root.w1",
                "SET_RADIO_STATUS P,off", "SET_RADIO_STATUS B,ON", "SET_RADIO_STATUS W,off",
                "GET_RADIO_STATUS P,_root.p2", "GET_RADIO_STATUS B,_root.b2", "GET_RADIO_STATUS W,_root.w2",
                "GET_RADIO_STATUS X,_root.x", "SET_RADIO_STATUS w,on", "GET_RADIO_STATUS W,_root.w3", "SET_RADIO_STATUS P,on"))
            {
                Assert.True(s.Called(ProviderRun.Done));
                // The seven variables in the order they were read; w3 stays "off" after the
                // lower-case set.
                Assert.Equal(new[] { "on", "off", "on", "off", "on", "off", "off" }, Array.ConvertAll(
                    new[] { "p1", "b1", "w1", "p2", "b2", "w2", "w3" }, v => ProviderRun.Variable(s, "_root." + v)));
                Assert.Null(ProviderRun.Variable(s, "_root.x"));
                Assert.True(Dialogs.Shown("GET_RADIO_STATUS: Invalid radio param"));
                Assert.True(Dialogs.Shown("SET_RADIO_STATUS: Invalid radio param"));
            }
        }
    }
}
