using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>The localization service. Owns the current language, the catalogs and the fallback chain, and rebinds every registered widget when the language changes.</summary>
    public sealed class Localization
    {
        /// <summary>
        /// Null when the service is not attached to an application; a language change then still
        /// runs the bindings but invalidates and damages no screens.
        /// </summary>
        private readonly ShadowApplication? _app;
        /// <summary>
        /// Tags match case-insensitively, so "ZH-hans" finds the "zh-Hans" catalog both here and in
        /// every parent-tag lookup.
        /// </summary>
        private readonly Dictionary<string, LanguageCatalog> _catalogs = new Dictionary<string, LanguageCatalog>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Binding> _bindings = new List<Binding>();
        /// <summary>
        /// Lookups add to these sets under a lock on the set itself, and the getters below copy
        /// them under the same lock, so a reader always gets a finished snapshot.
        /// </summary>
        private readonly SortedSet<string> _missing = new SortedSet<string>(StringComparer.Ordinal);
        private readonly SortedSet<string> _asked = new SortedSet<string>(StringComparer.Ordinal);
        private LanguageCatalog _current;
        private bool _running;
        /// <summary>
        /// Volatile because a recording handle may be disposed on a different thread from the one
        /// doing lookups.
        /// </summary>
        private volatile bool _recording;

        public Localization(ShadowApplication? application = null)
        {
            _app = application;
            foreach (LanguageCatalog catalog in ShadowStrings.BuiltIn) _catalogs[catalog.Language] = catalog;
            // This relies on the built-in list holding an "en" catalog. Without one, construction
            // throws KeyNotFoundException, and so does the shared instance's static
            // initialisation.
            _current = _catalogs[FallbackLanguage];
        }

        /// <summary>The application-wide service.</summary>
        public static Localization Shared { get; } = new Localization();

        /// <summary>English. The last language every single lookup falls back to, and the only one that is always available.</summary>
        public const string FallbackLanguage = "en";

        // Tells a key that has no text from one whose text is deliberately empty.
        private const string MissingSentinel = "\0missing";

        /// <summary>Every language this service currently has content for, in the order it was added.</summary>
        public IReadOnlyList<LanguageCatalog> Languages => [.. _catalogs.Values];

        /// <summary>The language every lookup is answered from.</summary>
        public LanguageCatalog Current => _current;

        /// <summary>The tag of the language every lookup is answered from. Setting it re-resolves the fallback chain and rebinds every live widget; setting the language that is already current does nothing at all.</summary>
        public string Language
        {
            get => _current.Language;
            set => Use(value);
        }

        /// <summary>Formatting culture of the current language, or <see langword="null" /> for the invariant culture.</summary>
        public CultureInfo? Culture => _current.Culture;

        /// <summary>Raised once per language change, after every binding has re-applied.</summary>
        public event Action<LanguageCatalog>? Changed;

        /// <summary>Every key that was asked for while no language in the chain had it, sorted. Ordinal-sorted rather than culture-sorted: a CJK key does not collate meaningfully against Latin ones, and the order has to be reproducible.</summary>
        public IReadOnlyCollection<string> MissingKeys { get { lock (_missing) return [.. _missing]; } }

        /// <summary>Every key that was asked for while <see cref="RecordAskedKeys" /> was active, sorted.</summary>
        public IReadOnlyCollection<string> AskedKeys { get { lock (_asked) return [.. _asked]; } }

        /// <summary>Starts recording every key that is asked for, until the returned handle is disposed. The check is one flag test per lookup, so a program that is not recording pays nothing.</summary>
        public IDisposable RecordAskedKeys()
        {
            // The set is cleared before the flag goes up, so a new recording never inherits keys
            // from an earlier one.
            lock (_asked) _asked.Clear();
            _recording = true;
            return new Recording(this);
        }

        private sealed class Recording : IDisposable
        {
            private Localization _owner; private bool _stopped;
            public Recording(Localization owner) { _owner = owner; }
            /// <summary>
            /// Disposing twice is harmless. Disposing any handle stops recording for the whole
            /// service, even if another handle is still open.
            /// </summary>
            public void Dispose() { if (_stopped) return; _stopped = true; _owner._recording = false; }
        }

        /// <summary>Registers a catalog. One for a language already registered is merged with it through <see cref="LanguageCatalog.With(LanguageCatalog)" />, so a game can overlay its own wording without restating the application's entries.</summary>
        public Localization Add(LanguageCatalog catalog)
        {
            ArgumentNullException.ThrowIfNull(catalog);
            // The merged result replaces the stored entry, so _current can still point at the
            // instance that was there before.
            _catalogs[catalog.Language] = _catalogs.TryGetValue(catalog.Language, out LanguageCatalog? existing) ? existing.With(catalog) : catalog;
            // Only a catalog for the current language needs the bindings re-run. Changed is not
            // raised here because the language itself has not changed.
            if (string.Equals(catalog.Language, _current.Language, StringComparison.OrdinalIgnoreCase))
            {
                _current = _catalogs[catalog.Language];
                RunBindings();
            }
            return this;
        }

        /// <summary>Registers a catalog built in place from keys and texts.</summary>
        public Localization Add(string language, string nativeName, IEnumerable<KeyValuePair<string, string>> strings)
            => Add(new LanguageCatalog(language, nativeName, strings));

        /// <summary>Loads every <c>&lt;tag&gt;.json</c> file in a directory and registers each one; returns the number loaded. A file that does not parse is reported through <paramref name="onFailure" />, and without one propagates &#8212; a curated catalog that does not load is not something to carry on without, and a silent continue would leave that language falling back to English with no indication why.</summary>
        public int AddDirectory(string directory, Action<string, Exception>? onFailure = null)
        {
            if (!Directory.Exists(directory)) return 0;
            int loaded = 0;
            // Ordinal ordering makes the registration order, and so the merge order, the same on
            // every machine and file system.
            foreach (string file in Directory.EnumerateFiles(directory, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                // Without a handler, the first bad file throws. Catalogs from files earlier in the
                // order stay registered.
                if (onFailure == null) { Add(LanguageCatalog.LoadJsonFile(file)); loaded++; continue; }
                try { Add(LanguageCatalog.LoadJsonFile(file)); loaded++; }
                catch (Exception failure) when (failure is JsonException or IOException or UnauthorizedAccessException or ArgumentException) { onFailure(file, failure); }
            }
            return loaded;
        }

        /// <summary>Whether a language <paramref name="language" /> (exact; regional variants are separate tags) has a catalog registered.</summary>
        public bool Has(string language) => _catalogs.ContainsKey(language);

        /// <summary>Switches to a language. The tag is walked from most to least specific, so with only a <c>zh</c> catalog loaded both <c>zh-Hans-CN</c> and <c>zh-Hans</c> resolve to it; a language with nothing loaded at all ends at English. Only a genuine change fires anything.</summary>
        public LanguageCatalog Use(string language)
        {
            // A null, empty or wholly unknown tag lands on English rather than failing.
            LanguageCatalog resolved = Resolve(language) ?? _catalogs[FallbackLanguage];
            // The comparison is by instance, not by tag. With only "zh-Hans" loaded and current,
            // Use("zh-Hans-CN") resolves to the same catalog, so nothing re-runs and Changed is
            // not raised.
            if (ReferenceEquals(resolved, _current)) return _current;
            _current = resolved;
            RunBindings();
            Changed?.Invoke(_current);
            return _current;
        }

        /// <summary>The closest registered catalog to a tag, or <see langword="null" /> when none of the tag is registered.</summary>
        private LanguageCatalog? Resolve(string language)
        {
            for (string? tag = language; !string.IsNullOrEmpty(tag); tag = Parent(tag))
                if (_catalogs.TryGetValue(tag, out LanguageCatalog? found)) return found;
            return null;
        }

        private static string? Parent(string tag)
        {
            // "zh-Hans-CN" gives "zh-Hans", then "zh", then null. A tag that starts with '-' has
            // no parent, because cut must be above zero.
            int cut = tag.LastIndexOf('-');
            return cut > 0 ? tag.Substring(0, cut) : null;
        }

        /// <summary>The text for a key. An absent key comes back as the key itself, so a missing translation shows up as something recognisable on screen instead of vanishing &#8212; and is remembered on <see cref="MissingKeys" />.</summary>
        public string this[string key] => Get(key);

        /// <summary>Called with the key when neither the current language, its broader tags nor English holds it and no fallback was given; a non-empty text it returns is used for that lookup instead of the key itself.</summary>
        public Func<string, string?>? Unresolved { get; set; }

        /// <summary>The text for a key, looked up in the current language, then in its broader tags, then in English. A key none of them holds is remembered on <see cref="MissingKeys" /> and answered with <paramref name="fallback" /> when given, otherwise with what <see cref="Unresolved" /> returns, otherwise with the key itself.</summary>
        public string Get(string key, string? fallback = null)
        {
            // An empty key is never recorded as asked or missing.
            if (string.IsNullOrEmpty(key)) return string.Empty;
            // The key is recorded before the lookup, so asked keys include hits as well as misses.
            if (_recording) lock (_asked) _asked.Add(key);
            string? text = _current.Find(key);
            if (text != null) return text;
            // The walk starts at the parent because _current was checked on the line above. It
            // follows the catalog's own tag, which may be broader than the tag passed to Use.
            for (string? tag = Parent(_current.Language); tag != null; tag = Parent(tag))
                if (_catalogs.TryGetValue(tag, out LanguageCatalog? broader))
                {
                    string? inherited = broader.Find(key);
                    if (inherited != null) return inherited;
                }
            if (_catalogs.TryGetValue(FallbackLanguage, out LanguageCatalog? english))
            {
                string? fromEnglish = english.Find(key);
                if (fromEnglish != null) return fromEnglish;
            }
            // A key is recorded as missing even when the caller supplied a fallback, so Contains
            // also leaves its probe here.
            lock (_missing) _missing.Add(key);
            if (fallback != null) return fallback;
            // An empty string from the hook counts as no answer, and the key itself is returned.
            string? unresolved = Unresolved?.Invoke(key);
            return string.IsNullOrEmpty(unresolved) ? key : unresolved;
        }

        /// <summary>Whether the current language or any language it falls back to holds a key — lets a caller tell a genuine translation from the key being echoed back.</summary>
        public bool Contains(string key) => !ReferenceEquals(Get(key, MissingSentinel), MissingSentinel);

        /// <summary><c>string.Format</c> over a key's text, culture-aware; a format the text does not fit falls back to the raw text rather than throwing &#8212; a badly written template is a wording problem, not a reason to take the screen down.</summary>
        public string Format(string key, params object?[] arguments)
        {
            string text = Get(key);
            // With no arguments the text is returned unformatted. "Save changes to {0}?" then
            // shows its placeholder literally, and doubled braces are not collapsed.
            if (arguments == null || arguments.Length == 0) return text;
            try { return string.Format(Culture, text, arguments); }
            catch (FormatException) { return text; }
        }

        /// <summary>Rebinds a widget's text from the keys it uses. The closure carries the keys, so switching language re-reads them rather than restoring English. The closure runs once immediately and again on every language change.</summary>
        public LocalizationBinding Bind<T>(T target, Action<T> apply) where T : class
        {
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(apply);
            // The target is held weakly. Rebinding every widget that ever asked for a string, live, would keep every screen built in this program's lifetime alive for its whole lifetime. Bindings whose target has been collected are dropped when the sweep meets them.
            var reference = new WeakReference<T>(target);
            // The liveness check and the apply step each read the weak reference separately. Apply
            // is skipped, not failed, if the target was collected between the two.
            var binding = new Binding(() => reference.TryGetTarget(out _), () => { if (reference.TryGetTarget(out T? live)) apply(live); });
            _bindings.Add(binding);
            // Running once here means a widget shows the current language's text as soon as it is
            // bound.
            binding.Run();
            return new LocalizationBinding(this, binding);
        }

        /// <summary>Rebinds text reachable without naming a single object &#8212; a closure wired onto a widget's label, a drawing&#8217;s text runs, a picker handler that rebuilds a menu. The binding lives as long as the service, which for the application-wide service is the program.</summary>
        public LocalizationBinding Bind(Action apply)
        {
            ArgumentNullException.ThrowIfNull(apply);
            // This binding never dies on its own; only disposing its handle removes it.
            var binding = new Binding(() => true, apply);
            _bindings.Add(binding);
            binding.Run();
            return new LocalizationBinding(this, binding);
        }

        /// <summary>Live bindings (the dead ones are collected out when the next change runs), for diagnostics and tests.</summary>
        public int BindingCount { get { Prune(); return _bindings.Count; } }

        internal void Remove(Binding binding) => _bindings.Remove(binding);

        private void RunBindings()
        {
            if (_running) return; // A binding that switches language in turn must not re-enter the sweep, which would run the rest of it twice.
            _running = true;
            try
            {
                // The sweep walks backwards so that RemoveAt does not shift entries not yet
                // visited. A binding added during the sweep sits past the starting index and first
                // runs from its own Bind call.
                for (int index = _bindings.Count - 1; index >= 0; index--)
                    if (_bindings[index].IsAlive) _bindings[index].Run(); else _bindings.RemoveAt(index);
            }
            finally { _running = false; }
            // Text lengths change with language, so every stacked screen has its measurement
            // invalidated before the full redraw.
            if (_app == null) return;
            foreach (Screen screen in _app.Screens.Stack)
                screen.Root?.InvalidateMeasure();
            _app.DamageAll();
        }

        private void Prune()
        {
            for (int index = _bindings.Count - 1; index >= 0; index--)
                if (!_bindings[index].IsAlive) _bindings.RemoveAt(index);
        }

        internal sealed class Binding
        {
            private readonly Func<bool> _alive;
            private readonly Action _run;
            private bool _killed;
            public Binding(Func<bool> alive, Action run) { _alive = alive; _run = run; }
            public bool IsAlive => !_killed && _alive();
            /// <summary>
            /// A killed binding never runs again, even if the sweep reaches it before removal.
            /// </summary>
            public void Run() { if (!_killed) _run(); }
            public void Kill() => _killed = true;
        }
    }

    /// <summary>Handle for a registered rebinding; calling <see cref="Dispose" /> stops the widget being touched on a language change.</summary>
    public sealed class LocalizationBinding : IDisposable
    {
        private readonly Localization _owner;
        private readonly Localization.Binding _binding;
        private bool _disposed;

        internal LocalizationBinding(Localization owner, Localization.Binding binding) { _owner = owner; _binding = binding; }

        /// <summary>
        /// Killing before removing keeps a disposed binding inert even while a sweep in progress
        /// still holds its index. Dispose is idempotent.
        /// </summary>
        public void Dispose() { if (_disposed) return; _disposed = true; _binding.Kill(); _owner.Remove(_binding); }
    }
}
