/*
 * Keeps a daemon JSON text and three editable fields (an experimental flag and two string lists
 * for insecure registries and registry mirrors) in sync in both directions. Assigning Json parses
 * the text and refills the fields. Changing a field or a list entry rewrites the JSON from the
 * current text with the field values merged in, so keys the editor doesn't know about are kept. A
 * shared reentrancy flag stops a parse from starting a rebuild, and a rebuild from starting a
 * parse. The lists are padded with blank rows so the UI always has an empty row to type into.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Docker.WPF
{
    public class DaemonJsonEditingContext : BindableBase
    {
        private string _json;
        private Visibility _errorVisibility = Visibility.Collapsed;

        /// <summary>
        /// True while ParseJson or RebuildJson runs. ParseJson sets Experimental, which calls
        /// RebuildJson, and RebuildJson sets Json, which calls ParseJson, so the flag turns those
        /// nested calls into no-ops.
        /// </summary>
        private bool _rebuildingOrParsingJson;
        private void RebuildOrParseJson(Action a)
        {
            // A nested call is dropped, not queued for later.
            if (_rebuildingOrParsingJson)
                return;

            _rebuildingOrParsingJson = true;
            try
            {
                a();
            }
            finally
            {
                // Reset in finally so an exception inside the action can't leave every later parse
                // and rebuild disabled.
                _rebuildingOrParsingJson = false;
            }
        }

        public string Json
        {
            get { return _json; }
            set
            {
                _json = value;
                OnPropertyChanged();

                // When RebuildJson is the caller, this parse is skipped by the reentrancy flag, so
                // the lists aren't rebuilt from the text just produced.
                ParseJson();
            }
        }

        private void ParseJson()
        {
            RebuildOrParseJson(() =>
            {
                try
                {
                    // Null text becomes an empty string, which fails to parse and is shown as an
                    // error. RebuildJson instead treats null as an empty object.
                    var jobj = JObject.Parse(_json ?? "");

                    JToken token;
                    // A value that can't be read as a bool throws and is reported by the general
                    // catch. The Experimental setter's rebuild does nothing here.
                    if (jobj.TryGetValue("experimental", out token))
                        Experimental = token.Value<bool>();
                    else
                        Experimental = false;

                    // Only scalar array items are kept; nested arrays or objects inside the list
                    // are skipped.
                    _insecureRegistries.Clear();
                    JToken insecureRegistries;
                    if (jobj.TryGetValue("insecure-registries", out insecureRegistries))
                    {
                        var ir = insecureRegistries as JArray;
                        if (ir != null)
                        {
                            foreach (var jvalue in ir.OfType<JValue>())
                            {
                                _insecureRegistries.Add(new EditableString(OnInsecureRegistryChanged)
                                {
                                    Value = jvalue.Value<string>()
                                });
                            }
                        }
                    }
                    // Pads the refilled list with blank rows for editing.
                    CleanupInsecureRegistries();

                    _registryMirrors.Clear();
                    JToken registryMirrors;
                    if (jobj.TryGetValue("registry-mirrors", out registryMirrors))
                    {
                        var rm = registryMirrors as JArray;
                        if (rm != null)
                        {
                            foreach (var jvalue in rm.OfType<JValue>())
                            {
                                _registryMirrors.Add(new EditableString(OnRegistryMirrorChanged)
                                {
                                    Value = jvalue.Value<string>()
                                });
                            }
                        }
                    }
                    CleanupRegistryMirrors();

                    // Reached only when the whole text was read without throwing.
                    ErrorVisibility = Visibility.Collapsed;
                    IsJsonValid = true;
                }
                catch (JsonReaderException jre)
                {
                    var path = "";
                    if (jre.Path != "")
                        path = $"Near '{jre.Path}' ";

                    ErrorVisibility = Visibility.Visible;
                    ParsingError = $"{path}Line: {jre.LineNumber}, Column: {jre.LinePosition}";

                    IsJsonValid = false;
                }
                catch (Exception ex)
                {
                    ErrorVisibility = Visibility.Visible;
                    ParsingError = ex.Message;

                    IsJsonValid = false;
                }
            });
        }

        public Visibility ErrorVisibility
        {
            get { return _errorVisibility; }
            set
            {
                _errorVisibility = value;
                OnPropertyChanged();
            }
        }

        private bool _isJsonValid;
        public bool IsJsonValid
        {
            get { return _isJsonValid; }
            set
            {
                _isJsonValid = value;
                OnPropertyChanged();
            }
        }

        private string _parsingError;
        public string ParsingError
        {
            get { return _parsingError; }
            set
            {
                _parsingError = value;
                OnPropertyChanged();
            }
        }

        // Impl algo in ParseJson + RebuildJson
        #region Experimental

        private bool _experimental;
        public bool Experimental
        {
            get { return _experimental; }
            set
            {
                _experimental = value;
                OnPropertyChanged();

                // Writes the new flag into the JSON text. This does nothing while ParseJson is
                // setting the flag.
                RebuildJson();
            }
        }

        #endregion

        #region InsecureRegistries

        /// <summary>
        /// Rows bound to the UI. Each is created with OnInsecureRegistryChanged as its change
        /// callback.
        /// </summary>
        private readonly ObservableCollection<EditableString> _insecureRegistries = new ObservableCollection<EditableString>();
        public IEnumerable<EditableString> InsecureRegistries { get { return _insecureRegistries; } }

        /// <summary>
        /// Rebuilds the text first, then repads the list. If an entry reports a change while a
        /// parse or rebuild is running, both steps are skipped, and ParseJson pads the list itself
        /// afterwards.
        /// </summary>
        private void OnInsecureRegistryChanged(EditableString obj)
        {
            RebuildJson();

            if (_rebuildingOrParsingJson)
                return;

            CleanupInsecureRegistries();
        }

        private void CleanupInsecureRegistries()
        {
            CleanupEditableList(_insecureRegistries, OnInsecureRegistryChanged);
        }

        #endregion

        #region RegistryMirrors

        private readonly ObservableCollection<EditableString> _registryMirrors = new ObservableCollection<EditableString>();
        public IEnumerable<EditableString> RegistryMirrors { get { return _registryMirrors; } }

        private void OnRegistryMirrorChanged(EditableString obj)
        {
            RebuildJson();

            if (_rebuildingOrParsingJson)
                return;

            CleanupRegistryMirrors();
        }

        private void CleanupRegistryMirrors()
        {
            CleanupEditableList(_registryMirrors, OnRegistryMirrorChanged);
        }

        #endregion

        #region Common

        /// <summary>
        /// Keeps at least three rows and exactly one trailing blank where possible. If the last row
        /// has a value, a blank row is appended: [a, b, c] becomes four rows. Otherwise trailing
        /// blanks are removed while there are more than three rows and the last two are both blank:
        /// [a, "", "", "", ""] shrinks to [a, "", ""]. Then odd indices are striped, and only the
        /// first empty row shows the blueprint hint.
        /// </summary>
        private static void CleanupEditableList(IList<EditableString> lst, Action<EditableString> onChange)
        {
            while (lst.Count < 3)
                lst.Add(new EditableString(onChange));

            if (!String.IsNullOrEmpty(lst[lst.Count - 1].Value))
            {
                lst.Add(new EditableString(onChange));
            }
            else
            {
                while (lst.Count > 3 && String.IsNullOrEmpty(lst[lst.Count - 1].Value) &&
                    String.IsNullOrEmpty(lst[lst.Count - 2].Value))
                {
                    lst.RemoveAt(lst.Count - 1);
                }
            }

            // Ensures that no more than one row, the first blank one, shows the hint.
            var foundBp = false;
            for (var i = 0; i < lst.Count; i++)
            {
                lst[i].IsAlternate = i % 2 == 1;

                if (!foundBp && String.IsNullOrEmpty(lst[i].Value))
                {
                    foundBp = true;
                    lst[i].ShowBluePrint = Visibility.Visible;
                }
                else
                    lst[i].ShowBluePrint = Visibility.Collapsed;
            }
        }

        #endregion

        /// <summary>
        /// Starts from the current text rather than an empty object, so unrelated keys survive. If
        /// that text is invalid, the parse throws and the error is shown, and field edits don't
        /// reach the text until it is fixed.
        /// </summary>
        private void RebuildJson()
        {
            RebuildOrParseJson(() =>
            {
                try
                {
                    var jobj = JObject.Parse(_json ?? "{}");

                    // An existing key is overwritten even with false. A missing key is added only
                    // when the flag is true, so false never introduces it.
                    var experimental = jobj.Property("experimental");
                    if (experimental != null)
                    {
                        experimental.Value = new JValue(Experimental);
                    }
                    else
                    {
                        if (Experimental)
                            jobj.Add("experimental", new JValue(true));
                    }

                    MergeIntoJProperty(jobj, _insecureRegistries, "insecure-registries");
                    MergeIntoJProperty(jobj, _registryMirrors, "registry-mirrors");

                    // Assigning through the property raises the change notification; the nested
                    // parse is suppressed by the flag.
                    Json = jobj.ToString();
                    ErrorVisibility = Visibility.Collapsed;
                    IsJsonValid = true;
                }
                catch (Exception ex)
                {
                    ErrorVisibility = Visibility.Visible;
                    ParsingError = ex.Message;

                    IsJsonValid = false;
                }
            });
        }

        /// <summary>
        /// Removes the key only when the collection has no rows at all. Blank or whitespace rows
        /// are skipped, so the rows ["reg1:5000", "", " "] write ["reg1:5000"], and a list of only
        /// blank rows writes an empty array.
        /// </summary>
        private static void MergeIntoJProperty(JObject jobj, ICollection<EditableString> source, string propertyName)
        {
            var prop = jobj.Property(propertyName);

            if (source.Count == 0)
            {
                if (prop != null)
                    jobj.Remove(propertyName);
            }
            else
            {
                var jarray = new JArray();
                foreach (var uri in source.Where(r => !String.IsNullOrWhiteSpace(r.Value)).Select(r => r.Value))
                {
                    jarray.Add(new JValue(uri));
                }

                if (prop != null)
                {
                    prop.Value = jarray;
                }
                else
                {
                    jobj.Add(propertyName, jarray);
                }
            }
        }
    }
}
