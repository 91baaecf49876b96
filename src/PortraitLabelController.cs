/*
 * Turns each player's match label into a portrait, shirt number, name, accent bar and stats row,
 * rewriting an element only when its recorded LabelState differs or a full pass is due. Start
 * launches a background index of the faces folder, reusing a cached folder list when the root is
 * unchanged. Face files are found and read on worker threads, queued as bytes, and decoded into
 * textures on the main thread at one per frame. Update polls the config every two seconds and a
 * new revision forces a full pass, while a new folder path triggers reindexing. Invalidate must
 * run between matches to drop textures and per-element state, and Shutdown stops Update.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using FM.Match.PlayerBillboard;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Text;

namespace PitchHUD
{
    /// <summary>
    /// Cuida dos rótulos dos jogadores: injeta uma foto à esquerda, troca a fonte e acrescenta a
    /// camisa.
    /// </summary>
    public sealed class PortraitLabelController : MonoBehaviour
    {
        /// <summary>
        /// Decoded face textures keyed by player uid. They are Unity objects, so Invalidate and
        /// Shutdown destroy them explicitly rather than just dropping the references.
        /// </summary>
        private readonly Dictionary<int, Texture2D> _faceCache = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Holds every uid whose file lookup has already been started, found or not, so a uid is
        /// searched at most once until Invalidate clears it. A uid with a face is also in
        /// _faceCache.
        /// </summary>
        private readonly HashSet<int> _lookupStarted = new HashSet<int>();
        /// <summary>
        /// Hand-off from the worker tasks in LoadFaceAsync to Update. The workers enqueue raw file
        /// bytes, and Update dequeues them on the main thread, where textures are created.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<int, byte[]>> _filesToLoad = new ConcurrentQueue<Tuple<int, byte[]>>();

        private bool _stopped;
        private string _facesDir;

        /// <summary>
        /// Config revision seen by the last InjectPortraitsFast. It starts at -1 so the first pass
        /// with a billboard component is always a full one.
        /// </summary>
        private int _appliedRevision = -1;

        /// <summary>
        /// Static list of every directory searched for face files, with the root first. It is null
        /// until indexing finishes and is reset by RequestReindex.
        /// </summary>
        private static List<string> _searchDirectories;
        private static bool _indexReady;

        /// <summary>
        /// Collects every uid that has had a label written during this match and is never pruned
        /// within a match. Update passes it to MatchStatsReader.SetKnownUids.
        /// </summary>
        private readonly HashSet<int> _uidsOnPitch = new HashSet<int>();
        /// <summary>
        /// Per-label record keyed by the native pointer of the label's root element. A reused
        /// element that now shows another player keeps its entry, and the uid comparison decides
        /// whether to rewrite it.
        /// </summary>
        private readonly Dictionary<IntPtr, LabelState> _labelStates = new Dictionary<IntPtr, LabelState>();

        /// <summary>
        /// Set in Start and cleared by Shutdown, but only when it still points at this instance.
        /// </summary>
        internal static PortraitLabelController Instance;
        internal static bool IsIndexReady => _indexReady;
        internal static int LoadedFaceCount;
        internal static int SearchDirectoryCount => _searchDirectories == null ? 0 : _searchDirectories.Count;

        /// <summary>
        /// Each of these is a Time.unscaledTime deadline, so the throttles keep working while game
        /// time is paused or scaled.
        /// </summary>
        private float _nextReloadCheck;
        private int _statsRefreshCountdown;
        private float _nextHookRetry;
        private bool _hierarchyDumped;
        private int _statsReportCountdown;

        private float _nextBillboardSearch;
        private float _nextMatchSearch;
        /// <summary>
        /// Guards against starting a second BuildDirectoryIndexAsync. Start and RequestReindex set
        /// it, and the task's finally block clears it, or keeps it when it indexes a changed folder.
        /// </summary>
        private static bool _isIndexing;

        private FM.Match.PlayerBillboard.PlayerBillboardsComponent _billboardComponent;
        private FM.Match.Match _match;

        // Fonte corrente: a dinamica (legado) do sistema e o asset SDF, com o estilo pronto para o rotulo.
        private static Font _customFont;
        /// <summary>
        /// Name the legacy font in _customFont was created for, compared against
        /// PluginConfig.FontName on every call.
        /// </summary>
        private static string _customFontName;
        /// <summary>
        /// Font name the SDF asset was last attempted for. It is set even when creation fails, so a
        /// failed name is not retried until the config value changes.
        /// </summary>
        private static string _labelFontAssetName;
        private static UnityEngine.TextCore.Text.FontAsset _labelFontAsset;
        private static StyleFontDefinition _labelFontStyle;
        /// <summary>
        /// True once the script fallbacks have been added to the current SDF asset.
        /// ResolveFontAsset resets it whenever it builds a new asset.
        /// </summary>
        private static bool _fallbacksTried;
        /// <summary>
        /// Frames left before Update forces a full pass. It starts at zero, so the very first frame
        /// is already forced.
        /// </summary>
        private int _labelScanCountdown;
        /// <summary>
        /// Counter rotated through the billboard indices on full passes. One label per full pass is
        /// rewritten even when nothing in its state changed.
        /// </summary>
        private int _safetyTurn;

        public PortraitLabelController(IntPtr ptr) : base(ptr) { }

        private void Start()
        {
            Instance = this;
            _facesDir = PluginConfig.FacesDirectory;

            // A missing or empty folder leaves indexing unstarted, so LoadFaceAsync returns
            // immediately for every uid until RequestReindex points at a valid folder.
            if (string.IsNullOrEmpty(_facesDir) || !Directory.Exists(_facesDir))
            {
                Plugin.Log.LogWarning("Graphics folder not found: " + _facesDir);
                return;
            }

            // Both fields are static, so a second controller instance reuses an index that is
            // already built or being built.
            if (!_indexReady && !_isIndexing)
            {
                _isIndexing = true;
                Task.Run(BuildDirectoryIndexAsync);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It must not touch Unity objects, only the file system, the
        /// log and FacepackMapping.
        /// </summary>
        private void BuildDirectoryIndexAsync()
        {
            // The folder this run was started for. RequestReindex changes _facesDir while it runs.
            var pasta = _facesDir;
            try
            {
                // Takes the cached folder list when it still matches the current root and its
                // timestamp. Otherwise it returns null and the full recursive scan below runs.
                var lidas = LerCacheDePastas();
                if (lidas != null)
                {
                    _searchDirectories = lidas;
                    Plugin.Log.LogInfo($"[Facepack] {lidas.Count} pastas vindas do cache (sem varrer o disco).");
                }
                else
                {
                    var cronometro = System.Diagnostics.Stopwatch.StartNew();
                    Plugin.Log.LogInfo($"[Facepack] varrendo {_facesDir} pela primeira vez; pode demorar em facepacks grandes...");
                    _searchDirectories = new List<string> { _facesDir };
                    // Recursive scan of every subdirectory, which is the slow step on large
                    // folders. Its result is written back to the cache file so later sessions skip
                    // it.
                    _searchDirectories.AddRange(Directory.GetDirectories(_facesDir, "*", SearchOption.AllDirectories));
                    cronometro.Stop();
                    Plugin.Log.LogInfo($"[Facepack] {_searchDirectories.Count} pastas em {cronometro.ElapsedMilliseconds} ms. Guardando para as proximas vezes.");
                    GravarCacheDePastas(_searchDirectories);
                }

                // Mappings are loaded before _indexReady is set, so no face lookup begins without
                // the mapping fallback. A list built while the folder changed is not marked ready.
                CarregarMapeamentos();
                _indexReady = pasta == _facesDir;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[Facepack] falha ao listar as pastas: " + ex);
            }
            finally
            {
                // Runs even when the scan throws, so a later RequestReindex can start a new
                // attempt.
                _isIndexing = false;
                // A RequestReindex made while this run was going started no run of its own: drop
                // the index file this run may have written and index the new folder now.
                if (pasta != _facesDir)
                {
                    ApagarCache();
                    if (Directory.Exists(_facesDir))
                    {
                        _isIndexing = true;
                        Task.Run(BuildDirectoryIndexAsync);
                    }
                }
            }
        }

        [HideFromIl2Cpp]
        private void CarregarMapeamentos()
        {
            try
            {
                // With newgen faces turned off, mappings are cleared rather than merely skipped,
                // so an earlier load stops answering TryGet.
                if (!PluginConfig.NewgenFaces)
                {
                    FacepackMapping.Clear();
                    return;
                }
                // Reloading is skipped when FacepackMapping reports the current directory list
                // needs no reload.
                if (!FacepackMapping.NeedsReload(_searchDirectories))
                {
                    return;
                }
                FacepackMapping.Load(_searchDirectories);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Facepack] falha ao ler os mapeamentos: " + ex.Message);
            }
        }

        [HideFromIl2Cpp]
        private void ApagarCache()
        {
            // Any failure while deleting is ignored. A stale cache file is still rejected later if
            // its root path or timestamp no longer match.
            try
            {
                var caminho = CaminhoDoCache();
                if (File.Exists(caminho))
                {
                    File.Delete(caminho);
                }
            }
            catch (Exception)
            {
            }
        }

        [HideFromIl2Cpp]
        private string CaminhoDoCache()
        {
            // The index file sits beside the BepInEx config file. If that path has no directory
            // part, the working directory is used instead.
            return Path.Combine(Path.GetDirectoryName(PluginConfig.ConfigFilePath) ?? ".", "PitchHUD.facepack-index.txt");
        }

        [HideFromIl2Cpp]
        private List<string> LerCacheDePastas()
        {
            try
            {
                var caminho = CaminhoDoCache();
                if (!File.Exists(caminho) || !Directory.Exists(_facesDir))
                {
                    return null;
                }

                var linhas = File.ReadAllLines(caminho);
                // With fewer than three lines the file lists no directories, so it cannot be used.
                if (linhas.Length < 3)
                {
                    return null;
                }
                if (!string.Equals(linhas[0], _facesDir, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                // The tick count is compared as text, exactly as GravarCacheDePastas wrote it. Any
                // change to the root directory's last-write time invalidates the cache.
                if (linhas[1] != Directory.GetLastWriteTimeUtc(_facesDir).Ticks.ToString())
                {
                    return null;
                }

                var pastas = new List<string>(linhas.Length);
                for (int i = 2; i < linhas.Length; i++)
                {
                    if (linhas[i].Length > 0)
                    {
                        pastas.Add(linhas[i]);
                    }
                }
                // A file that holds only blank directory lines counts as unusable and triggers a
                // rescan.
                return pastas.Count > 0 ? pastas : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        [HideFromIl2Cpp]
        private void GravarCacheDePastas(List<string> pastas)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine(_facesDir);
                sb.AppendLine(Directory.GetLastWriteTimeUtc(_facesDir).Ticks.ToString());
                foreach (var pasta in pastas)
                {
                    sb.AppendLine(pasta);
                }
                File.WriteAllText(CaminhoDoCache(), sb.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Facepack] nao consegui guardar a lista de pastas: " + ex.Message);
            }
        }

        private void Update()
        {
            if (_stopped)
            {
                return;
            }

            // Counts frames, not seconds. Whenever a full pass runs the countdown is reset to 15,
            // so a full pass happens at least every 15 frames.
            bool labelForcado = --_labelScanCountdown <= 0;
            float agora = Time.unscaledTime;

            if (agora >= _nextReloadCheck)
            {
                _nextReloadCheck = agora + 2f;
                // Polled every two real seconds. A successful reload is expected to bump
                // PluginConfig.Revision, which makes the next InjectPortraitsFast a full pass.
                PluginConfig.ReloadIfChanged();

                // Trocar o caminho da pasta no BepInEx.cfg: mandar cancelar os lotes em
                // andamento e indexar de novo a pasta nova, sem reabrir o jogo.
                if (_facesDir != PluginConfig.FacesDirectory)
                {
                    RequestReindex();
                }
            }

            // Hooking is retried every three seconds until MatchStatsReader reports success.
            if (!MatchStatsReader.IsHooked && agora >= _nextHookRetry)
            {
                _nextHookRetry = agora + 3f;
                MatchStatsReader.Start();
            }

            // Stats are refreshed only while labels exist. Every 15th frame this also forces a
            // full label pass so the new numbers reach the labels.
            if (MatchStatsReader.IsHooked && _billboardComponent != null)
            {
                if (--_statsRefreshCountdown <= 0)
                {
                    _statsRefreshCountdown = 15;
                    labelForcado = true;

                    if (_uidsOnPitch.Count > 0)
                    {
                        MatchStatsReader.SetKnownUids(_uidsOnPitch);
                    }

                    if (_match == null && agora >= _nextMatchSearch)
                    {
                        _nextMatchSearch = agora + 1f;
                        // The Match object is searched for here at most once a second, and only
                        // while stats are being refreshed.
                        _match = FindAnyObjectByType<FM.Match.Match>();
                    }
                    // Zero is sent as the screen tick while no Match object has been found.
                    MatchStatsReader.SetScreenTick(_match != null ? _match.CurrentTimeSlice : 0);
                    MatchStatsReader.Refresh();

                    // Debug reports come only every 20th refresh, which is every 300 frames.
                    if (PluginConfig.DebugLogging && _uidsOnPitch.Count > 0 && --_statsReportCountdown <= 0)
                    {
                        _statsReportCountdown = 20;
                        Plugin.Log.LogInfo($"[Estatisticas] {MatchStatsReader.TrackedPlayerCount} jogadores | {MatchStatsReader.LastTrace}");
                        Plugin.Log.LogInfo("[Estatisticas] amostra: " + MatchStatsReader.SampleLine(_uidsOnPitch));
                    }
                }
            }

            // Only one queued face is decoded per frame, which spreads the texture creation and
            // upload cost over several frames.
            if (_filesToLoad.TryDequeue(out var result))
            {
                labelForcado = true;
                try
                {
                    // The 2x2 size is a placeholder: LoadImage resizes the texture to the image's
                    // real dimensions. Mipmaps are requested so trilinear filtering has levels to
                    // blend.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    ImageConversion.LoadImage(texture, (Il2CppStructArray<byte>)result.Item2);
                    texture.filterMode = FilterMode.Trilinear;
                    texture.anisoLevel = 8;
                    // A later file for the same uid replaces the texture in the dictionary without
                    // destroying the old one.
                    _faceCache[result.Item1] = texture;
                    LoadedFaceCount = _faceCache.Count;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Failed to decode texture for ID " + result.Item1 + ": " + ex);
                }
            }

            // Billboard lookup is retried every two seconds. Invalidate nulls the reference and
            // zeroes the deadline, so the next match is found on its first frame.
            if (_billboardComponent == null && agora >= _nextBillboardSearch)
            {
                _nextBillboardSearch = agora + 2f;
                _billboardComponent = FindAnyObjectByType<FM.Match.PlayerBillboard.PlayerBillboardsComponent>();
            }

            if (_billboardComponent != null)
            {
                // A full pass runs when a decoded face arrived, when stats were refreshed, when
                // the frame countdown expired, or when the config revision changed since the last
                // pass.
                bool completa = labelForcado || _appliedRevision != PluginConfig.Revision;
                if (completa)
                {
                    _labelScanCountdown = 15;
                }
                InjectPortraitsFast(completa);
            }
        }

        /// <summary>
        /// Indexa de novo a pasta de fotos com o caminho atual do BepInEx.cfg.
        /// </summary>
        [HideFromIl2Cpp]
        internal void RequestReindex()
        {
            // Deleting the index file forces BuildDirectoryIndexAsync to scan the new folder from
            // disk instead of trusting the old list.
            ApagarCache();
            Invalidate();
            _facesDir = PluginConfig.FacesDirectory;
            _searchDirectories = null;
            _indexReady = false;
            LoadedFaceCount = 0;
            // A new index is started only when the folder exists and no index is running. If one
            // is already running, it starts the new one when it ends.
            if (!string.IsNullOrEmpty(_facesDir) && Directory.Exists(_facesDir) && !_isIndexing)
            {
                _isIndexing = true;
                Task.Run(BuildDirectoryIndexAsync);
            }
            else if (string.IsNullOrEmpty(_facesDir) || !Directory.Exists(_facesDir))
            {
                Plugin.Log.LogWarning("Pasta de fotos nao encontrada: " + _facesDir);
            }

        }

        /// <summary>Solta as fotos decodificadas entre partidas, para o app nao contar as da partida anterior.</summary>
        public void Invalidate()
        {
            // Nada de FindAnyObjectByType num evento que dispara logo antes do jogo destruir a partida.
            _billboardComponent = null;
            // Dropping the match reference makes Update search again once the next match is
            // loaded.
            _match = null;

            foreach (var cached in _faceCache.Values)
            {
                if (cached != null)
                {
                    Destroy(cached);
                }
            }
            // Clearing _lookupStarted together with the cache lets every uid be searched again in
            // the next match, including those that had no file.
            _faceCache.Clear();
            _lookupStarted.Clear();
            _uidsOnPitch.Clear();
            // Label records are keyed by element pointers that belong to the old match, so they
            // are all discarded.
            _labelStates.Clear();
            _nextBillboardSearch = 0f;
            _nextMatchSearch = 0f;
            // Bytes still waiting in the queue belong to the previous match and are discarded
            // rather than decoded.
            while (_filesToLoad.TryDequeue(out _))
            {
            }
            Plugin.Log.LogInfo("[PortraitLabelController] Caches cleared for new match.");
        }

        /// <summary>
        /// Para o script e solta as texturas carregadas.
        /// </summary>
        public void Shutdown()
        {
            // Once set, Update returns immediately. Nothing in this class clears it again.
            _stopped = true;
            if (Instance == this)
            {
                Instance = null;
            }
            foreach (var cached in _faceCache.Values)
            {
                if (cached != null)
                {
                    Destroy(cached);
                }
            }
            _faceCache.Clear();
        }

        [HideFromIl2Cpp]
        private void ApplyPortraitStyle(Image image)
        {
            // When portraits are turned off, the image collapses to zero size with no gap instead
            // of changing display. The display property stays under the control of the
            // face-loading code.
            if (!PluginConfig.ShowPortrait)
            {
                image.style.width = 0;
                image.style.height = 0;
                image.style.marginRight = 0;
                return;
            }

            // The same value is used for width and height, so the portrait is always square before
            // any rounding is applied.
            float size = PluginConfig.EffectivePortraitSize;
            image.style.width = size;
            image.style.height = size;
            image.style.marginRight = PluginConfig.EffectiveGap;

            // Raio so da metade quando o modo circular esta ligado; senao fica quadrado com os cantos retos.
            float radius = PluginConfig.CircularCrop ? size / 2f : 0f;
            image.style.borderTopLeftRadius = radius;
            image.style.borderTopRightRadius = radius;
            image.style.borderBottomLeftRadius = radius;
            image.style.borderBottomRightRadius = radius;
            // Hidden overflow clips the texture to the rounded corners. Without it the full square
            // image would show past the border radius.
            image.style.overflow = PluginConfig.CircularCrop ? Overflow.Hidden : Overflow.Visible;
        }

        [HideFromIl2Cpp]
        private static Font ResolveFont()
        {
            var name = PluginConfig.FontName;
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // A created font is reused for as long as the configured name stays the same.
            if (_customFont != null && _customFontName == name)
            {
                return _customFont;
            }

            try
            {
                // 32 is the point size requested for the dynamic OS font.
                _customFont = Font.CreateDynamicFontFromOSFont(name, 32);
                _customFontName = name;
                Plugin.Log.LogInfo(_customFont != null
                    ? "Fonte do rotulo: " + name
                    : "Fonte '" + name + "' nao encontrada no Windows; usando a do jogo.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Fonte '" + name + "' nao carregou: " + ex.Message);
                _customFont = null;
                _customFontName = name; // nao tenta de novo em todo frame
            }
            return _customFont;
        }

        [HideFromIl2Cpp]
        private static UnityEngine.TextCore.Text.FontAsset ResolveFontAsset()
        {
            // An empty name returns null, and ApplyFont then falls back to ResolveFont, which also
            // returns null, so the game's own font stays in use.
            var name = PluginConfig.FontName;
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // The result is cached per name even when it is null, so a name that fails is not
            // rebuilt on every label.
            if (_labelFontAssetName == name)
            {
                return _labelFontAsset;
            }
            _labelFontAssetName = name;
            _labelFontAsset = null;
            _fallbacksTried = false;
            try
            {
                var asset = CreateSystemFontAsset(name);
                // The asset is kept only if it can produce glyphs for a sample of letters, a space
                // and digits. An asset that cannot is treated as a failure.
                if (asset != null && asset.TryAddCharacters("Abc 0123456789", false))
                {
                    // This flag stops Unity from unloading the runtime-created asset while no
                    // scene object references it.
                    asset.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    _labelFontAsset = asset;
                    _labelFontStyle = new StyleFontDefinition(FontDefinition.FromSDFFont(asset));
                    // The first fallback file is added to every asset that builds successfully.
                    // Further fallbacks wait until AddFallbacksFor sees text that needs them.
                    AddFallback("segoeui.ttf");
                }
                else
                {
                    Plugin.Log.LogWarning("Fonte do rotulo sem fontes de reserva: o Unity nao montou a " + name + ".");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Fonte do rotulo sem fontes de reserva: " + ex.Message);
            }
            return _labelFontAsset;
        }

        // Tenta o nome inteiro como familia "Regular"; depois parte o nome nos espacos, do fim
        // para o comeco, em familia e estilo.
        [HideFromIl2Cpp]
        private static UnityEngine.TextCore.Text.FontAsset CreateSystemFontAsset(string fullName)
        {
            // For an input such as "Arial Black Italic", the attempts run in this order: the whole
            // name with style "Regular", then family "Arial Black" with style "Italic", then
            // family "Arial" with style "Black Italic". The first non-null result is returned.
            var asset = UnityEngine.TextCore.Text.FontAsset.CreateFontAsset(fullName, "Regular", 90);
            // The loop stops at the first success, or when no space is left at an index above
            // zero.
            for (int espaco = fullName.LastIndexOf(' '); asset == null && espaco > 0; espaco = fullName.LastIndexOf(' ', espaco - 1))
            {
                asset = UnityEngine.TextCore.Text.FontAsset.CreateFontAsset(fullName.Substring(0, espaco), fullName.Substring(espaco + 1), 90);
            }
            return asset;
        }

        // Cirilico/CJK/arabe nao estao no SegoeUI latino; as fontes de reserva so entram quando o
        // jogador de fato tem nomes nesses alfabetos.
        [HideFromIl2Cpp]
        private static void AddFallbacksFor(string text)
        {
            // Fallbacks are attempted only once per asset, even if the files are missing or fail
            // to load.
            if (_fallbacksTried || _labelFontAsset == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            bool precisa = false;
            foreach (var c in text)
            {
                // A single character above 0x24F is enough to trigger loading the fallbacks.
                if (c > 0x24F)
                {
                    precisa = true;
                    break;
                }
            }
            if (!precisa)
            {
                return;
            }
            _fallbacksTried = true;
            AddFallback("msyh.ttc"); // YaHei: CJK.
            AddFallback("malgun.ttf"); // Coreano; YaHei nao tem Hangul.
        }

        [HideFromIl2Cpp]
        private static void AddFallback(string arquivo)
        {
            try
            {
                // Fallback files are looked up in the system Fonts folder. A missing file is
                // skipped without any log entry.
                string caminho = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), arquivo);
                if (!File.Exists(caminho))
                {
                    return;
                }
                // The fallback is built from the file path with point size 90, padding 9 and a
                // 1024x1024 SDF atlas.
                var fb = UnityEngine.TextCore.Text.FontAsset.CreateFontAsset(caminho, 0, 90, 9, UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024);
                if (fb == null)
                {
                    return;
                }
                fb.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // The fallback table is created on demand, because a freshly made asset may not
                // have one yet.
                if (_labelFontAsset.fallbackFontAssetTable == null)
                {
                    _labelFontAsset.fallbackFontAssetTable = new Il2CppSystem.Collections.Generic.List<UnityEngine.TextCore.Text.FontAsset>();
                }
                _labelFontAsset.fallbackFontAssetTable.Add(fb);
                Plugin.Log.LogInfo("Fonte de reserva: " + fb.faceInfo.familyName + " (" + arquivo + ")");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Fonte de reserva " + arquivo + " nao carregou: " + ex.Message);
            }
        }

        [HideFromIl2Cpp]
        private static void ApplyOutline(VisualElement element)
        {
            // Sets the text outline width to zero on the element.
            element.style.unityTextOutlineWidth = 0f;
        }

        [HideFromIl2Cpp]
        private static void ApplyFont(VisualElement element)
        {
            // The SDF style prepared in ResolveFontAsset takes priority whenever the asset exists.
            if (ResolveFontAsset() != null)
            {
                element.style.unityFontDefinition = _labelFontStyle;
                return;
            }
            // The font definition is cleared to Null so the legacy unityFont set below can take
            // effect. If no legacy font resolves either, the element keeps whatever font it
            // inherits.
            element.style.unityFontDefinition = new StyleFontDefinition(StyleKeyword.Null);

            var font = ResolveFont();
            if (font != null)
            {
                element.style.unityFont = new StyleFont(font);
            }
        }

        [HideFromIl2Cpp]
        private static void ApplyWeight(VisualElement element, bool negrito)
        {
            element.style.unityFontStyleAndWeight = negrito ? FontStyle.BoldAndItalic : FontStyle.Italic;
        }

        [HideFromIl2Cpp]
        private void UpdateExtraLabels(VisualElement root, FM.Match.MatchCharacter character, int uid)
        {
            PlayerMatchStats stats;
            // The return value is ignored. When no stats exist, stats holds whatever TryGet
            // leaves, and a TeamColour of zero selects the default number colour.
            MatchStatsReader.TryGet(uid, out stats);

            // The label tree is written to the log at most once per session, and only while debug
            // logging is on.
            if (!_hierarchyDumped && PluginConfig.DebugLogging)
            {
                _hierarchyDumped = true;
                var sb = new StringBuilder("[Arvore do rotulo]");
                DumpHierarchy(root, 1, sb);
                Plugin.Log.LogInfo(sb.ToString());
            }

            var customColumn = FindChild(root, "CustomColumn");
            if (customColumn == null)
            {
                customColumn = new VisualElement();
                customColumn.name = "CustomColumn";
                customColumn.style.flexDirection = FlexDirection.Column;
                customColumn.style.alignItems = Align.FlexStart;
                customColumn.style.flexShrink = 0f;
                root.Add(customColumn);
            }
            customColumn.style.display = DisplayStyle.Flex;

            var namePanel = FindChild(customColumn, "CustomNameRow");
            if (namePanel == null)
            {
                namePanel = new VisualElement();
                namePanel.name = "CustomNameRow";
                namePanel.style.flexDirection = FlexDirection.Row;
                namePanel.style.alignItems = Align.Center;
                namePanel.style.flexShrink = 0f;
                customColumn.Add(namePanel);
            }

            // Insert index 0 keeps the shirt number ahead of the name when both are created.
            var numberLabel = FindOrCreateLabel(namePanel, "CustomNumber", 0);
            if (PluginConfig.ShowShirtNumber)
            {
                numberLabel.text = character.ShirtNumber.ToString();
                numberLabel.style.fontSize = PluginConfig.EffectiveNameFontSize * 0.92f;
                ApplyWeight(numberLabel, true);
                numberLabel.style.marginRight = 4f;
                numberLabel.style.color = new StyleColor(NumberColour(stats.TeamColour));
                ApplyFont(numberLabel);
                ApplyOutline(numberLabel);
                numberLabel.style.display = DisplayStyle.Flex;
            }
            else
            {
                numberLabel.style.display = DisplayStyle.None;
            }

            // The game's own name text is hidden because the name row shows the same name.
            // HideOwnElements makes it visible again.
            var gameName = FindGameNameLabel(root);
            if (gameName != null)
            {
                gameName.style.display = DisplayStyle.None;
            }

            var nameLabel = FindOrCreateLabel(namePanel, "CustomName", namePanel.childCount);
            var nome = character.BillboardName;
            // BillboardName is preferred, and ShirtName is used when it is empty.
            if (string.IsNullOrEmpty(nome))
            {
                nome = character.ShirtName;
            }
            nameLabel.text = nome ?? string.Empty;
            nameLabel.style.fontSize = PluginConfig.EffectiveNameFontSize * 0.92f;
            nameLabel.style.color = new StyleColor(Color.white);
            // Fallbacks are checked before ApplyFont, so names in other scripts can get their
            // glyphs from the fallback fonts.
            AddFallbacksFor(nome);
            ApplyFont(nameLabel);
            ApplyWeight(nameLabel, false);
            ApplyOutline(nameLabel);

            var statsPanel = FindChild(customColumn, "CustomStatsRow");
            if (statsPanel == null)
            {
                statsPanel = new VisualElement();
                statsPanel.name = "CustomStatsRow";
                statsPanel.style.flexDirection = FlexDirection.Row;
                statsPanel.style.alignItems = Align.Center;
                statsPanel.style.flexShrink = 0f;
                customColumn.Add(statsPanel);
            }

            // Stats are shown only while collection is enabled in config and the reader is hooked.
            // Otherwise the stats row is hidden, even if individual stats are switched on.
            bool lendoPartida = PluginConfig.MatchStatsEnabled && MatchStatsReader.IsHooked;
            bool mostraDistancia = PluginConfig.ShowDistance && lendoPartida;
            int percentual = PassPercent(stats);
            bool mostraPasses = PluginConfig.ShowPassAccuracy && lendoPartida;
            bool mostraStats = mostraDistancia || mostraPasses;

            statsPanel.style.display = mostraStats ? DisplayStyle.Flex : DisplayStyle.None;
            statsPanel.style.marginTop = PluginConfig.LineGap;

            var distanceLabel = FindOrCreateLabel(statsPanel, "CustomDistance", 0);
            if (mostraDistancia)
            {
                // DistanceMetres is shown in kilometres to one decimal. For example, 10450 m
                // divided by 1000 is 10.45, which is shown as "10.5 km".
                distanceLabel.text = (stats.DistanceMetres / 1000f).ToString("0.0") + " km";
                EstilizarEstatistica(distanceLabel);
                distanceLabel.style.display = DisplayStyle.Flex;
            }
            else
            {
                distanceLabel.style.display = DisplayStyle.None;
            }

            var passElement = FindChild(statsPanel, "CustomRing");
            if (passElement == null)
            {
                passElement = new VisualElement();
                passElement.name = "CustomRing";
                passElement.style.flexShrink = 0f;
                statsPanel.Add(passElement);
            }

            // The ring's size is derived from the stats font size so it lines up with the
            // percentage text beside it.
            float ringSize = PluginConfig.EffectiveStatsFontSize * 0.85f;

            if (PluginConfig.PassRing && mostraPasses)
            {
                passElement.style.width = ringSize;
                passElement.style.height = ringSize;
                passElement.style.marginLeft = PluginConfig.EffectiveStatsFontSize * 0.72f;
                passElement.style.marginRight = PluginConfig.EffectiveStatsFontSize * 0.18f;
                passElement.style.backgroundImage = new StyleBackground(PassRing.Get(percentual, PluginConfig.PassRingThickness));
                passElement.style.display = DisplayStyle.Flex;
            }
            else
            {
                passElement.style.display = DisplayStyle.None;
            }

            var statsLabel = FindOrCreateLabel(statsPanel, "CustomStats", statsPanel.childCount);
            // The gap is added only when both stats are shown without a ring. Otherwise the ring's
            // own margins already separate the distance from the percentage.
            statsLabel.style.marginLeft = (!PluginConfig.PassRing && mostraDistancia && mostraPasses)
                ? PluginConfig.EffectiveStatsFontSize * 0.5f : 0f;
            string statsText = BuildStatsText(mostraPasses, percentual);
            if (statsText.Length > 0)
            {
                statsLabel.text = statsText;
                EstilizarEstatistica(statsLabel);
                statsLabel.style.display = DisplayStyle.Flex;
            }
            else
            {
                statsLabel.style.display = DisplayStyle.None;
            }

            var accent = FindChild(root, "CustomAccent");
            if (accent == null)
            {
                accent = new VisualElement();
                accent.name = "CustomAccent";
                accent.style.flexShrink = 0f;
                // Depois da foto (0) e antes da coluna (1): a barra encosta na foto, nao no texto.
                root.Insert(Mathf.Clamp(root.childCount - 1, 0, root.childCount), accent);
            }

            if (PluginConfig.AccentBar)
            {
                // The bar spans the name line, plus the stats line when that is visible. Its width
                // has a floor of 3 so small fonts still show it.
                float nameHeight = PluginConfig.EffectiveNameFontSize + (mostraStats ? PluginConfig.EffectiveStatsFontSize : 0f);
                accent.style.width = Mathf.Max(3f, PluginConfig.EffectiveNameFontSize * 0.13f);
                accent.style.height = nameHeight;
                accent.style.marginRight = PluginConfig.EffectiveNameFontSize * 0.14f;
                accent.style.backgroundColor = new StyleColor(NumberColour(stats.TeamColour));
                accent.style.display = DisplayStyle.Flex;
            }
            else
            {
                accent.style.display = DisplayStyle.None;
            }

            // Rotation, horizontal offset and background are reapplied on every update, so config
            // changes take effect on the next full pass.
            root.style.rotate = new StyleRotate(new Rotate(new Angle(PluginConfig.LabelRotation, AngleUnit.Degree)));
            root.style.marginLeft = PluginConfig.OffsetX;
            root.style.backgroundColor = new StyleColor(
                PluginConfig.LabelBackground ? new Color(0.043f, 0.067f, 0.094f, 0.82f) : Color.clear);
        }

        [HideFromIl2Cpp]
        private static VisualElement FindChild(VisualElement parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                // Only direct children are searched, and the first element with a matching name
                // wins.
                var child = parent.hierarchy.ElementAt(i);
                if (child.name == name)
                {
                    return child;
                }
            }
            return null;
        }

        // Procura recursivamente o texto do jogo, ignorando os Custom* do proprio mod.
        [HideFromIl2Cpp]
        private static TextElement FindGameNameLabel(VisualElement root)
        {
            for (int i = 0; i < root.childCount; i++)
            {
                var child = root.hierarchy.ElementAt(i);
                // The mod's own Label elements are TextElements too, so skipping every Custom*
                // subtree is what keeps the search from returning the mod's own name label.
                if (child.name != null && child.name.StartsWith("Custom"))
                {
                    continue;
                }
                var asLabel = child.TryCast<TextElement>();
                if (asLabel != null)
                {
                    return asLabel;
                }
                // The search is depth-first, so the first TextElement in child order at any depth
                // is returned.
                var nested = FindGameNameLabel(child);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }

        [HideFromIl2Cpp]
        private void DumpHierarchy(VisualElement element, int depth, StringBuilder builder)
        {
            for (int i = 0; i < element.childCount; i++)
            {
                var child = element.hierarchy.ElementAt(i);
                string kind = child.TryCast<Label>() != null ? "Label"
                            : child.TryCast<TextElement>() != null ? "TextElement"
                            : child.TryCast<Image>() != null ? "Image"
                            : "VisualElement";
                builder.Append(new string(' ', depth * 2)).Append("- ").Append(kind)
                       .Append(" \"").Append(child.name ?? "(sem nome)").Append("\" | ");
                // Recursion stops once depth reaches 4, so only four levels below root are listed.
                if (depth < 4)
                {
                    DumpHierarchy(child, depth + 1, builder);
                }
            }
        }

        private static readonly Color DefaultNumberColour = new Color(0.498f, 0.831f, 0.961f, 1f);

        [HideFromIl2Cpp]
        private static Color NumberColour(uint teamColour)
        {
            // A team colour of 0 is treated as having no colour and gets the default.
            if (!PluginConfig.TeamColouredNumber || teamColour == 0)
            {
                return DefaultNumberColour;
            }

            // The low 24 bits are read as 0xRRGGBB. Any high byte is ignored.
            float r = ((teamColour >> 16) & 0xFF) / 255f;
            float g = ((teamColour >> 8) & 0xFF) / 255f;
            float b = (teamColour & 0xFF) / 255f;

            // Colours darker than the 0.72 threshold are brightened so numbers stay readable on
            // the dark background. For example, 0x800000 gives r≈0.502 and luminance ≈0.107, so
            // lift ≈0.705 and the result is (1, 0.705, 0.705).
            float luminance = 0.2126f * r + 0.7152f * g + 0.0722f * b;
            if (luminance < 0.72f)
            {
                float lift = (0.72f - luminance) * 1.15f;
                // The same lift is added to all three channels, and each channel is clamped to 1.
                r = Mathf.Clamp01(r + lift);
                g = Mathf.Clamp01(g + lift);
                b = Mathf.Clamp01(b + lift);
            }

            return new Color(r, g, b, 1f);
        }

        [HideFromIl2Cpp]
        private static void EstilizarEstatistica(Label label)
        {
            label.style.fontSize = PluginConfig.EffectiveStatsFontSize;
            label.style.color = new StyleColor(Color.white);
            ApplyFont(label);
            ApplyWeight(label, false);
            ApplyOutline(label);
        }

        [HideFromIl2Cpp]
        private static string BuildStatsText(bool mostraPasses, int percentual)
        {
            // The returned text holds only the pass percentage. An empty string makes the caller
            // hide the stats label.
            if (!mostraPasses)
            {
                return string.Empty;
            }
            return percentual + "%";
        }

        // Reutiliza o rotulo em vez de recriar todo frame.
        [HideFromIl2Cpp]
        private Label FindOrCreateLabel(VisualElement parent, string name, int insertAt)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                // Only Labels are matched. A non-Label child with the same name would be ignored,
                // and a new Label would be created beside it.
                var child = parent.hierarchy.ElementAt(i).TryCast<Label>();
                if (child != null && child.name == name)
                {
                    return child;
                }
            }
            var label = new Label { name = name };
            label.style.flexShrink = 0f;
            // The clamp keeps an index such as childCount valid on a freshly created parent, where
            // it means "append".
            parent.Insert(Mathf.Clamp(insertAt, 0, parent.childCount), label);
            return label;
        }

        // Mod desligado: esconde os elementos proprios e devolve o nome do jogo.
        [HideFromIl2Cpp]
        private void HideOwnElements(VisualElement root)
        {
            // Only direct Custom* children of root are hidden. Elements nested inside CustomColumn
            // disappear along with it.
            for (int i = 0; i < root.childCount; i++)
            {
                var child = root.hierarchy.ElementAt(i);
                if (child.name != null && child.name.StartsWith("Custom"))
                {
                    child.style.display = DisplayStyle.None;
                }
            }
            var gameName = FindGameNameLabel(root);
            if (gameName != null)
            {
                gameName.style.display = DisplayStyle.Flex;
            }
        }

        // Le a propriedade de BillboardData por reflexao; null se ela nao existir nesta versao do jogo.
        [HideFromIl2Cpp]
        private static Func<FM.Match.PlayerBillboard.PlayerBillboardsComponent.BillboardData, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase> BillboardGetter(string property)
        {
            try
            {
                // Reflection runs once, from the static field initialisers. A getter whose return
                // type cannot bind to this delegate type throws, is logged, and yields null.
                var getter = typeof(FM.Match.PlayerBillboard.PlayerBillboardsComponent.BillboardData).GetProperty(property)?.GetGetMethod();
                return getter == null
                    ? null
                    : (Func<FM.Match.PlayerBillboard.PlayerBillboardsComponent.BillboardData, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase>)Delegate.CreateDelegate(
                        typeof(Func<FM.Match.PlayerBillboard.PlayerBillboardsComponent.BillboardData, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase>), getter);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[PortraitLabelController] BillboardData.{property} ilegivel: {ex.Message}");
                return null;
            }
        }

        // Raiz do rotulo: BindingRoot, e Element quando BindingRoot nao existir ou vier vazio.
        private static bool _billboardSourceLogged;
        private static readonly Func<FM.Match.PlayerBillboard.PlayerBillboardsComponent.BillboardData, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase> BillboardBindingRoot = BillboardGetter("BindingRoot");
        private static readonly Func<FM.Match.PlayerBillboard.PlayerBillboardsComponent.BillboardData, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase> BillboardElementProperty = BillboardGetter("Element");

        [HideFromIl2Cpp]
        private static UnityEngine.UIElements.VisualElement BillboardElement(FM.Match.PlayerBillboard.PlayerBillboardsComponent.BillboardData billboard)
        {
            string origem = "BindingRoot";
            // A BindingRoot that is missing, returns null or is not a VisualElement falls through
            // to the Element property.
            var raiz = BillboardBindingRoot?.Invoke(billboard)?.TryCast<UnityEngine.UIElements.VisualElement>();
            if (raiz == null && BillboardElementProperty != null)
            {
                origem = "Element";
                raiz = BillboardElementProperty.Invoke(billboard)?.TryCast<UnityEngine.UIElements.VisualElement>();
            }
            // Logs which property supplied the label root, once per session, on the first non-null
            // root.
            if (!_billboardSourceLogged && raiz != null)
            {
                _billboardSourceLogged = true;
                Plugin.Log.LogInfo($"[PortraitLabelController] Rotulo do FM lido por BillboardData.{origem} ({raiz.GetIl2CppType().FullName}, {raiz.childCount} filhos).");
            }
            return raiz;
        }

        [HideFromIl2Cpp]
        private static int PassPercent(PlayerMatchStats stats)
        {
            // A player with no passes shows 0%. For example, 17 of 23 gives 73.9, which rounds to
            // 74.
            return stats.Passes > 0 ? Mathf.RoundToInt(100f * stats.PassesCompleted / stats.Passes) : 0;
        }

        private void InjectPortraitsFast(bool completa)
        {
            // Recorded before anything else, so even an early return below stops Update from
            // treating this revision as new again.
            _appliedRevision = PluginConfig.Revision;
            var matchData = _billboardComponent.m_billboardsData;
            if (matchData == null || matchData.m_billboardsData == null)
            {
                return;
            }

            var list = matchData.m_billboardsData;
            int total = list.Count;
            // On a full pass with 22 billboards, successive full passes pick indices 0, 1, … 21
            // and then wrap. Every label is therefore rewritten unconditionally within 22 full
            // passes.
            int focoDeTroca = completa && total > 0 ? _safetyTurn++ % total : -1;
            bool lendoPartida = PluginConfig.MatchStatsEnabled && MatchStatsReader.IsHooked;

            for (int i = 0; i < total; i++)
            {
                var b = list[i];
                var character = b?.MatchCharacter;
                if (character == null) continue;

                // The player's uid is read from the auto-property's backing field.
                int uid = character._ID_k__BackingField;
                var rootElement = BillboardElement(b);

                if (rootElement == null) continue;
                LabelState state;
                if (!_labelStates.TryGetValue(rootElement.Pointer, out state))
                {
                    state = new LabelState();
                    _labelStates[rootElement.Pointer] = state;
                }

                bool foco = i == focoDeTroca;
                bool trocouConfig = state.Revision != PluginConfig.Revision;

                // With the mod disabled, labels are restored only when this label is the rotating
                // one or has an old revision. After that the label is skipped without any state
                // update.
                if (!PluginConfig.Enabled)
                {
                    if (foco || trocouConfig)
                    {
                        HideOwnElements(rootElement);
                        state.Revision = PluginConfig.Revision;
                    }
                    continue;
                }

                // Fast passes touch only labels whose element now shows a different uid than the
                // one last written to it.
                if (!completa && state.Uid == uid)
                {
                    continue;
                }

                _uidsOnPitch.Add(uid);

                PlayerMatchStats ps;
                MatchStatsReader.TryGet(uid, out ps);

                string name = character.BillboardName;
                int shirt = character.ShirtNumber;
                // Distance is stored in tenths of a kilometre, the precision the label displays.
                // For example, 1234 m becomes 12, which shows as "1.2 km", so small movements do
                // not rewrite the label.
                int dist = Mathf.RoundToInt(ps.DistanceMetres / 100f);
                int pct = PassPercent(ps);
                bool temFoto = _faceCache.ContainsKey(uid);

                // The label is left alone only when every value it displays matches what was last
                // written, the revision is current, and this is not the rotating label.
                if (state.Uid == uid && !trocouConfig
                    && state.Name == name && state.ShirtNumber == shirt
                    && state.DistanceTenths == dist && state.PassPercent == pct
                    && state.TeamColour == ps.TeamColour && state.ReadingMatch == lendoPartida
                    && state.HasFace == temFoto && !foco)
                {
                    continue; // nao mudou nada: nao mexe no elemento
                }

                state.Uid = uid;
                state.Revision = PluginConfig.Revision;
                state.Name = name;
                state.ShirtNumber = shirt;
                state.DistanceTenths = dist;
                state.PassPercent = pct;
                state.TeamColour = ps.TeamColour;
                state.ReadingMatch = lendoPartida;
                state.HasFace = temFoto;

                // The extra labels are built before the portrait is handled. A newly made portrait
                // is then inserted at index 0, ahead of everything they added.
                UpdateExtraLabels(rootElement, character, uid);

                rootElement.style.flexDirection = FlexDirection.Row;
                rootElement.style.alignItems = Align.Center;

                Image portraitImg = null;
                // Children are copied into a list first, because removing duplicates while
                // indexing the live hierarchy would shift the positions still to be visited.
                var childrenToRemove = new List<VisualElement>();
                for (int c = 0; c < rootElement.childCount; c++)
                {
                    childrenToRemove.Add(rootElement.hierarchy.ElementAt(c));
                }

                foreach (var child in childrenToRemove)
                {
                    var asImg = child.TryCast<Image>();
                    if (asImg != null && asImg.name != null && asImg.name.StartsWith("CustomPortrait"))
                    {
                        // The first CustomPortrait image found is kept, and any further ones are
                        // removed so each label holds exactly one portrait.
                        if (portraitImg == null) portraitImg = asImg;
                        else child.RemoveFromHierarchy();
                    }
                }

                // The uid is part of the image name. A mismatch means the element now shows
                // another player, so its texture has to be swapped.
                string expectedName = "CustomPortrait_" + uid;
                if (portraitImg != null)
                {
                    // Portrait size and shape are restyled only after a config change. Updates
                    // caused by the player or stats changing leave them as they are.
                    if (trocouConfig)
                    {
                        ApplyPortraitStyle(portraitImg);
                    }

                    if (portraitImg.name != expectedName)
                    {
                        portraitImg.name = expectedName;
                        if (_faceCache.TryGetValue(uid, out var cached))
                        {
                            portraitImg.image = cached;
                            portraitImg.style.display = DisplayStyle.Flex;
                        }
                        else
                        {
                            // The image stays hidden until the face is decoded. The resulting
                            // forced full pass then shows it through the branch below.
                            portraitImg.style.display = DisplayStyle.None;
                            if (!_lookupStarted.Contains(uid)) LoadFaceAsync(uid);
                        }
                    }
                    else if (_faceCache.ContainsKey(uid))
                    {
                        portraitImg.image = _faceCache[uid];
                        portraitImg.style.display = DisplayStyle.Flex;
                    }
                    else
                    {
                        // Made before the index was ready, so the face was never searched for, or
                        // a reindex destroyed its texture: hidden until the face is found again.
                        portraitImg.style.display = DisplayStyle.None;
                        if (!_lookupStarted.Contains(uid)) LoadFaceAsync(uid);
                    }
                }
                else
                {
                    var portrait = new Image { name = expectedName };
                    ApplyPortraitStyle(portrait);
                    if (_faceCache.TryGetValue(uid, out var cached))
                    {
                        portrait.image = cached;
                    }
                    else
                    {
                        portrait.style.display = DisplayStyle.None;
                        if (!_lookupStarted.Contains(uid)) LoadFaceAsync(uid);
                    }
                    // Inserting at index 0 puts the portrait to the left of the accent bar and
                    // text column.
                    rootElement.Insert(0, portrait);
                }
            }
        }

        [HideFromIl2Cpp]
        private static string[] BuildFileNames(int id)
        {
            // Patterns are separated by commas or semicolons, and {id} is replaced with the uid.
            // For example, "{id}.png; {id}.jpg" with id 123 gives "123.png" and "123.jpg".
            var patterns = PluginConfig.FileNamePatterns;
            if (string.IsNullOrWhiteSpace(patterns))
            {
                return new[] { id + ".png" };
            }

            var tokens = patterns.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var names = new List<string>(tokens.Length);
            foreach (var token in tokens)
            {
                var t = token.Trim();
                if (t.Length > 0)
                {
                    names.Add(t.Replace("{id}", id.ToString()));
                }
            }
            // If every token is blank, the default "<id>.png" is used, the same as an empty
            // setting.
            return names.Count > 0 ? names.ToArray() : new[] { id + ".png" };
        }

        [HideFromIl2Cpp]
        private void LoadFaceAsync(int id)
        {
            // Until the index is ready the uid is not marked, so a later pass requests it again.
            if (!_indexReady || _searchDirectories == null || _lookupStarted.Contains(id)) return;

            // The uid is marked before the task starts, so repeated passes cannot start a second
            // search for it.
            _lookupStarted.Add(id);
            Task.Run(() =>
            {
                try
                {
                    var fileNames = BuildFileNames(id);

                    string foundPath = null;
                    // Directories form the outer loop. The first directory containing any pattern
                    // wins, and within a directory the patterns are tried in their configured
                    // order.
                    foreach (var dir in _searchDirectories)
                    {
                        foreach (var fileName in fileNames)
                        {
                            var candidate = Path.Combine(dir, fileName);
                            if (File.Exists(candidate))
                            {
                                foundPath = candidate;
                                break;
                            }
                        }
                        if (foundPath != null) break;
                    }

                    // Sem arquivo no disco, tenta os mapeamentos do facepack.
                    if (foundPath == null && FacepackMapping.TryGet(id, out string viaMapa) && File.Exists(viaMapa))
                    {
                        foundPath = viaMapa;
                    }

                    if (foundPath == null && PluginConfig.DebugLogging)
                    {
                        Plugin.Log.LogInfo("No face file for ID " + id + " (tried " + string.Join(", ", fileNames) + ")");
                    }

                    if (foundPath != null)
                    {
                        // Only the raw bytes are read here. Decoding happens later in Update, on
                        // the main thread.
                        var bytes = File.ReadAllBytes(foundPath);
                        _filesToLoad.Enqueue(new Tuple<int, byte[]>(id, bytes));
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Error reading face " + id + ": " + ex);
                }
            });
        }

        // O que foi aplicado por ultimo a cada rotulo, para so mexer no elemento quando algo mudar.
        private sealed class LabelState
        {
            public int Uid;
            public string Name;
            public int ShirtNumber;
            /// <summary>
            /// Distance in tenths of a kilometre, matching the precision shown on the label.
            /// </summary>
            public int DistanceTenths;
            public int PassPercent;
            public uint TeamColour;
            public bool ReadingMatch;
            public bool HasFace;
            /// <summary>
            /// Starts at -1 so a new record always counts as having a changed config on its first
            /// pass.
            /// </summary>
            public int Revision = -1;
        }
    }
}
