using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NomadModManager;

sealed partial class ModsMenu
{
	void Row(Rect card, ref float y, string key, string value, Color? color = null)
	{
		Lbl(new Rect(card.x + 18 * _s, y, 110 * _s, 24 * _s), key, Tint(_small, CMuted));
		Lbl(new Rect(card.x + 128 * _s, y, card.width - 146 * _s, 24 * _s), value, Tint(_small, color ?? CText));
		y += 26 * _s;
	}

	// The free app that opens each mod from Nexus so it can be downloaded and installed, and how it stands.
	static string DownloaderStatus(out Color color)
	{
		string exe = Downloader.ExePath;
		if (exe == null) { color = CWarn; return "Not found"; }
		Version ver = Downloader.VersionOf(exe);
		// An old build rejects the install link, which would dead-end the whole mod install. So say so here.
		if (ver != null && ver < Downloader.MinVersion) { color = CWarn; return $"v{ver} — update to {Downloader.MinVersion}"; }
		color = CGood;
		return ver != null ? $"v{ver}" : "Ready";
	}

	void DrawBrowse(Rect r)
	{
		// Header with the live count and a button to refresh.
		Lbl(new Rect(r.x, r.y, r.width, 36 * _s), "Nexus mods", _h2);
		if (Btn(new Rect(r.xMax - 130 * _s, r.y + 4 * _s, 130 * _s, 40 * _s), _loading ? "Refreshing…" : "Refresh", false))
		{
			// While a search is in flight, the button only shows progress; a second refresh would
			// start overlapping requests.
			if (!_loading)
			{
				// Redownload the artwork too, so a thumbnail that changed on the website shows up.
				Nexus.ClearThumbs(u => u.IndexOf(Community.HostName, StringComparison.OrdinalIgnoreCase) < 0);
				RunSearch();
				CheckUpdates();
				Toast("Refreshing Nexus mods…", true);
			}
		}
		Lbl(new Rect(r.x, r.y + 34 * _s, r.width - 142 * _s, 22 * _s), _total > 0 ? string.Format("{0} Nomad Drive mods on Nexus Mods · installed through Nomad Mod Downloader", _total) : "Nomad Drive mods on Nexus Mods · installed through Nomad Mod Downloader", Tint(_small, CMuted));

		// Search on the left, the sort buttons on the right.
		float top = r.y + 70 * _s;
		float sortW = 118 * _s;
		Rect search = new(r.x, top, r.width - Nexus.SortNames.Length * (sortW + 8 * _s) - 118 * _s, 42 * _s);
		Fill(search, CField, 11 * _s);
		string caret = Time.unscaledTime % 1f < 0.5f ? "|" : " ";
		Lbl(new Rect(search.x + 16 * _s, search.y, search.width - 56 * _s, search.height),
			_search.Length > 0 ? _search + caret : "Search mods — just start typing", Tint(_body, _search.Length > 0 ? CText : CMuted));
		// X clears what was typed.
		if (_search.Length > 0)
		{
			var clear = new Rect(search.xMax - 38 * _s, search.y + 7 * _s, 28 * _s, 28 * _s);
			Lbl(clear, "×", Center(_bold, clear.Contains(Event.current.mousePosition) ? CAccent : CMuted));
			if (Hit(clear)) { _search = ""; RunSearch(); }
		}
		// Enter is consumed here, so one key press starts one search, not one per frame.
		if (Btn(new Rect(search.xMax + 8 * _s, top, 102 * _s, 42 * _s), "Search", true) || _enterPressed)
		{
			_enterPressed = false;
			RunSearch();
		}
		float sx = search.xMax + 118 * _s;
		for (int i = 0; i < Nexus.SortNames.Length; i++)
		{
			// Pressing the sort that is already chosen does nothing, which avoids a needless
			// reload of the same results.
			if (Btn(new Rect(sx, top, sortW, 42 * _s), Nexus.SortNames[i], false, i == _sort) && _sort != i) { _sort = i; RunSearch(); }
			sx += sortW + 8 * _s;
		}

		// Categories, each with how many of the shown mods it holds.
		top += 54 * _s;
		var present = new HashSet<string>(_results.Select(m => m.Category));
		// The null entry stands for All, and the rest follow the fixed category order, limited to
		// categories that appear in the current results.
		var cats = new List<string> { null };
		cats.AddRange(Categories.Order.Where(present.Contains));
		float cx = r.x;
		foreach (string c in cats)
		{
			string label = c == null ? "All (" + _results.Count + ")" : c + " (" + _results.Count(m => m.Category == c) + ")";
			float w = _smallBold.CalcSize(Lang.C(label)).x + 30 * _s;
			// Chips that would run past the right edge are left out rather than wrapped; the All
			// chip always comes first, so it is always shown.
			if (cx + w > r.xMax) break;
			var cr = new Rect(cx, top, w, 32 * _s);
			bool on = _category == c, over = cr.Contains(Event.current.mousePosition);
			Fill(cr, on ? CAccent : over ? CEdge : CLine, 16 * _s);
			Lbl(cr, label, Center(_smallBold, on ? CInk : CText));
			if (Hit(cr) && !on) { _category = c; _scrollY = 0; }
			cx += w + 8 * _s;
		}
		// Runs after the chips are drawn, so a category that the latest results no longer contain
		// falls back to All instead of leaving an empty list with no chip selected.
		if (_category != null && !present.Contains(_category)) _category = null;   // a search emptied it

		// What installs the mods: the downloader app, and where to get or update it.
		top += 46 * _s;
		var banner = new Rect(r.x, top, r.width, 70 * _s);
		Fill(banner, Alpha(CAccent, 0.14f), 12 * _s);
		bool ready = Downloader.Available;
		bool outdated = Downloader.IsOutdated(out _);
		Version ver = ready ? Downloader.VersionOf(Downloader.ExePath) : null;
		string note = AppFetcher.Busy ? AppFetcher.Status
			: outdated ? "Your Nomad Mod Downloader is out of date. Update it to " + Downloader.MinVersion + " or newer so Install here opens the mod in it, ready to download."
			: ready ? "Nomad Mod Downloader is ready" + (ver != null ? " (v" + ver + ")" : "") + ". Install opens the mod in it. The Windows app is also on the Microsoft Store, which keeps it up to date."
			: "Install uses Nomad Mod Downloader, a free app: Nexus needs you to click its download button, so the app opens the mod for you and installs it. Get it from the Microsoft Store, or from GitHub with one click.";
		Lbl(new Rect(banner.x + 18 * _s, banner.y + 10 * _s, banner.width - 470 * _s, banner.height - 20 * _s), note, _wrapSmall);
		var action = new Rect(banner.xMax - 240 * _s, banner.y + 14 * _s, 222 * _s, 42 * _s);
		if (AppFetcher.Busy) ProgressBar(action, AppFetcher.Progress);
		else
		{
			if (ready && !outdated)
			{
				if (Btn(action, "Open the app", false) && !Downloader.Show()) Toast("Couldn't start Nomad Mod Downloader.", false);
			}
			else if (Btn(action, outdated ? "Update from GitHub" : "Get from GitHub", false)) GetDownloader();
			if (Btn(new Rect(action.x - 200 * _s, action.y, 190 * _s, action.height), "Microsoft Store", true)) OpenStore();
		}

		// The list: a card per mod with its picture, author and what it does, and the install button.
		top += 84 * _s;
		var list = new Rect(r.x, top, r.width, r.yMax - top);
		if (_error != null)
		{
			Lbl(new Rect(list.x, list.y, list.width, 60 * _s), _error, Tint(_wrap, CBad));
			if (Btn(new Rect(list.x, list.y + 64 * _s, 140 * _s, 40 * _s), "Try again", true)) RunSearch();
			return;
		}
		if (_results.Count == 0) { Lbl(new Rect(list.x, list.y, list.width, 40 * _s), _loading ? "Loading mods…" : "No mods found.", Tint(_body, CMuted)); return; }

		var visible = _category == null ? _results : _results.Where(m => m.Category == _category).ToList();
		int columns = list.width > 1300 * _s ? 3 : 2;
		float cardW = (list.width - 18 * _s - (columns - 1) * 14 * _s) / columns;
		// Rounds up so a last, partly filled row still counts: 5 mods in 2 columns gives (5 + 1) /
		// 2 = 3 rows.
		int rows = (visible.Count + columns - 1) / columns;
		// The content height is whole rows of 192 units each, plus room for the Load more button
		// when the site reports more results. With 5 mods in 2 columns that is 3 rows, or 576
		// units at scale 1.
		var scroll = BeginScroll(list, rows * 192f * _s + (_moreOnNexus ? 64 * _s : 0));
		for (int i = 0; i < visible.Count; i++)
		{
			var card = new Rect((i % columns) * (cardW + 14 * _s), scroll.y + (i / columns) * 192f * _s, cardW, 178 * _s);
			// Cards more than 50 units above or below the visible area are skipped, so a long list
			// costs nothing to draw beyond what can be seen; the scroll height still counts every
			// row.
			if (card.yMax < -50 || card.y > list.height + 50) continue;
			NexusCard(card, visible[i]);
		}
		if (_moreOnNexus)
		{
			if (Btn(new Rect((scroll.width - 220 * _s) / 2, scroll.y + rows * 192f * _s + 10 * _s, 220 * _s, 42 * _s), _loading ? "Loading…" : "Load more", false)) RunSearch(loadMore: true);
		}
		EndScroll();
	}

	// One mod in the online browser. The whole card opens the mod's page; the button installs it.
	void NexusCard(Rect r, NexusMod m)
	{
		bool over = r.Contains(Event.current.mousePosition);
		Fill(r, over ? Lighten(CCard, 0.03f) : CCard, 14 * _s);

		// The picture fills the card's height at 16:9 but never takes more than 42% of the card's
		// width. On a 178-unit card that is 154 high and up to 274 wide.
		float pic = r.height - 24 * _s, picW = Mathf.Min(pic * 16f / 9f, r.width * 0.42f);
		var preview = new Rect(r.x + 12 * _s, r.y + 12 * _s, picW, pic);
		Fill(preview, CRow, 10 * _s);
		var tex = Nexus.Thumb(_host, m.Thumb);
		if (tex != null) GUI.DrawTexture(preview, tex, ScaleMode.ScaleAndCrop, true, 0, Color.white, 0, 10 * _s);
		else Lbl(preview, string.IsNullOrEmpty(m.Thumb) ? "No picture" : "…", Center(_small, CMuted));

		float tx = preview.xMax + 16 * _s, wrap = r.xMax - tx - 14 * _s;

		Lbl(new Rect(tx, r.y + 10 * _s, wrap, 28 * _s), m.Name, _bold);
		Lbl(new Rect(tx, r.y + 38 * _s, wrap, 22 * _s),
			m.Category + "  ·  by " + m.Author + "  ·  v" + m.Version.TrimStart('v') + "  ·  " + Short(m.Downloads) + " downloads", Tint(_small, CMuted));
		Lbl(new Rect(tx, r.y + 64 * _s, wrap, 54 * _s), Clip(m.Summary, 140), _wrapSmall);

		// Install and Details share one row under the summary.
		float by = r.yMax - 52 * _s;
		// Matches on the Nexus id, so a mod installed some other way has no entry here and is
		// judged only by IsInstalled.
		var mine = _cat.Mods.FirstOrDefault(e => e.NexusId == m.Id);
		// A staged update already waits to be applied, so the card shows Installed instead of
		// offering the same update again.
		if (mine != null && mine.UpdateAvailable && !mine.UpdateStaged)
		{
			if (Btn(new Rect(tx, by, 112 * _s, 40 * _s), "Update", true)) InstallFromNexus(m.Id);
		}
		else if (_cat.IsInstalled(m.Id)) StatusText(new Rect(tx, by, 112 * _s, 40 * _s), "Installed", CGood);
		else if (m.Id == Nexus.DownloaderModId) StatusText(new Rect(tx, by, 112 * _s, 40 * _s), "Installed", CGood);
		else if (Btn(new Rect(tx, by, 112 * _s, 40 * _s), "Install", true)) InstallFromNexus(m.Id);

		if (Btn(new Rect(tx + 120 * _s, by, 108 * _s, 40 * _s), "Details", false)) OpenDetails(m);

		// Click anywhere else on the card for the full page.
		if (Hit(r)) OpenDetails(m);
	}

	// The mod's full page on Nexus, with everything the API has: the picture, what it needs and the files.
	void OpenDetails(NexusMod m)
	{
		_nexusDetailTab = 0;
		_nexusViewer = -1;
		_browseScroll = _scrollY;
		_scrollY = 0;
		_details = null;
		_detailsError = null;
		_detailsLoading = m.Id;
		_hasFocus = false;
		int id = m.Id;
		_host.StartCoroutine(Nexus.Details(id, (d, err) =>
		{
			// A details request that finishes after the user closed the page or opened another mod
			// is dropped, because CloseDetails and OpenDetails both reset _detailsLoading and only
			// the latest id may fill in _details.
			if (_detailsLoading != id) return;
			_details = d;
			_detailsError = err;
			_detailsLoading = 0;
			// A failed load shows a toast and returns to the list rather than leaving an empty page.
			if (d == null) { Toast(err ?? "Couldn't load the mod's page.", false); CloseDetails(); }
		}));
	}

	void CloseDetails()
	{
		_details = null;
		_detailsLoading = 0;
		_scrollY = _browseScroll;
		_hasFocus = false;
	}

	void DrawDetails(Rect r)
	{
		if (Btn(new Rect(r.x, r.y, 190 * _s, 40 * _s), "‹  Back to mods", false)) { CloseDetails(); return; }

		if (_details == null)
		{
			Lbl(new Rect(r.x, r.y + 60 * _s, r.width, 40 * _s), "Loading the mod's page…", Tint(_body, CMuted));
			return;
		}

		var d = _details;
		var m = d.Mod;
		float top = r.y + 56 * _s;
		float left = Mathf.Min(r.width * 0.40f, 640 * _s);
		var pic = new Rect(r.x, top, left, left * 9f / 16f);
		Fill(pic, CRow, 12 * _s);
		var tex = Nexus.Thumb(_host, d.Picture.Length > 0 ? d.Picture : m.Thumb);
		if (tex != null) GUI.DrawTexture(pic, tex, ScaleMode.ScaleAndCrop, true, 0, Color.white, 0, 12 * _s);
		else Lbl(pic, string.IsNullOrEmpty(d.Picture) ? "No picture" : "Loading picture…", Center(_small, CMuted));
		// The picture only opens the gallery when the mod has images, and it opens on the first
		// one.
		if (d.Images.Count > 0 && Hit(pic)) { _nexusDetailTab = 1; _nexusViewer = 0; _scrollY = 0; }   // click the picture to see them all

		// What the mod needs. Missing ones can be installed from here.
		float ry = pic.yMax + 20 * _s;
		Lbl(new Rect(r.x, ry, left, 28 * _s), "Requirements", Tint(_bold, CAccent));
		ry += 34 * _s;
		if (d.Requirements.Count == 0) { Lbl(new Rect(r.x, ry, left, 24 * _s), "Just BepInEx (Nomad Mod Downloader sets it up).", Tint(_small, CMuted)); ry += 30 * _s; }
		var missing = new List<int>();
		// At most eight requirements are listed, so only those eight can be collected as missing.
		foreach (var req in d.Requirements.Take(8))
		{
			// A requirement without a Nexus id (zero or below) never counts as installed, and it
			// is never added to the missing list.
			bool have = req.ModId > 0 && (_cat.IsInstalled(req.ModId) || req.ModId == Nexus.DownloaderModId);
			if (req.ModId > 0 && !have) missing.Add(req.ModId);
			var row = new Rect(r.x, ry, left, 44 * _s);
			Fill(row, CRow, 10 * _s);
			StatusText(new Rect(row.x + 14 * _s, row.y, 30 * _s, row.height), "", have ? CGood : req.ModId > 0 ? CWarn : CMuted);
			Lbl(new Rect(row.x + 34 * _s, row.y, row.width - 180 * _s, row.height), req.Name + (req.External ? "  (outside Nexus)" : ""), _body);
			if (have) Lbl(new Rect(row.xMax - 130 * _s, row.y, 120 * _s, row.height), "Installed", Tint(_smallBold, CGood));
			else if (req.ModId > 0 && Btn(new Rect(row.xMax - 118 * _s, row.y + 4 * _s, 110 * _s, 36 * _s), "Install", true)) InstallFromNexus(req.ModId);
			else if (req.ModId == 0 && req.Url.Length > 0 && Btn(new Rect(row.xMax - 118 * _s, row.y + 4 * _s, 110 * _s, 36 * _s), "Open", false)) Application.OpenURL(req.Url);
			ry += 50 * _s;
		}

		// What it is, and the actions beside it.
		float x = pic.xMax + 28 * _s;
		float wrap = r.xMax - x;
		Lbl(new Rect(x, top - 4 * _s, wrap, 36 * _s), m.Name, _h2);
		Lbl(new Rect(x, top + 34 * _s, wrap, 22 * _s),
			m.Category + "  ·  by " + m.Author + "  ·  v" + m.Version.TrimStart('v') + "  ·  " + Short(m.Downloads) + " downloads  ·  " + Short(m.Endorsements) + " endorsements",
			Tint(_small, CMuted));

		float bx = x, by = top + 70 * _s;
		// Lays buttons out left to right, moving bx past each one. The order of the calls is the
		// order on screen.
		bool NextBtn(string s, bool primary, float w)
		{
			var rr = new Rect(bx, by, w * _s, 42 * _s);
			bool hit = Btn(rr, s, primary);
			bx = rr.xMax + 10 * _s;
			return hit;
		}
		// An update comes first; otherwise Install, with what it needs when something is missing.
		var entry = _cat.Mods.FirstOrDefault(e => e.NexusId == m.Id);
		if (entry != null && entry.UpdateAvailable && !entry.UpdateStaged)
		{
			if (NextBtn("Update", true, 120)) InstallFromNexus(m.Id);
		}
		else if (_cat.IsInstalled(m.Id) || m.Id == Nexus.DownloaderModId)
			StatusText(new Rect(bx, by, 130 * _s, 42 * _s), "Installed", CGood);
		else if (NextBtn(missing.Count > 0 ? "Install with requirements" : "Install", true, missing.Count > 0 ? 270 : 120))
		{
			// Installing several mods at once needs a downloader that can queue; without one, only
			// the mod itself is installed and its requirements keep their own Install buttons.
			if (missing.Count > 0 && Downloader.CanQueue)
			{
				// One run for the mod and what it needs that is missing, in one click.
				InstallMany(missing.Concat(new[] { m.Id }).ToList(), "the mod and what it needs");
			}
			else InstallFromNexus(m.Id);
		}
		// Keeps Page and Endorse in the same place whether the first slot shows a status or a
		// short button.
		if (bx < x + 140 * _s) bx = x + 140 * _s;
		if (NextBtn("Page", false, 92)) Application.OpenURL(m.PageUrl);

		// Endorsing asks for a Nexus login, so it goes through the downloader's window with the click marked.
		if (NextBtn("Endorse", false, 120))
		{
			// Falls back to the web page when the downloader can't endorse or fails to open the
			// mod.
			if (Downloader.CanEndorse && Downloader.Endorse(m.Id))
				Toast("Opened the mod in Nomad Mod Downloader: click the highlighted Endorse button.", true);
			else { Application.OpenURL(m.PageUrl); Toast("Opened the page: press Endorse there (Nexus needs you to be logged in).", true); }
		}

		// Description and files.
		float ty = by + 56 * _s;
		var tabs = new[] { "Description & files", d.Images.Count > 0 ? string.Format("Images ({0})", d.Images.Count) : "Images" };
		float tx = x;
		for (int i = 0; i < tabs.Length; i++)
		{
			float w = _bold.CalcSize(Lang.C(tabs[i])).x + 30 * _s;
			if (Btn(new Rect(tx, ty, w, 36 * _s), tabs[i], false, _nexusDetailTab == i)) { _nexusDetailTab = i; _nexusViewer = -1; _scrollY = 0; }
			tx += w + 8 * _s;
		}
		if (_nexusDetailTab == 1) { if (Btn(new Rect(r.xMax - 190 * _s, ty, 190 * _s, 36 * _s), "More on Nexus", false)) Application.OpenURL(string.Format("https://www.nexusmods.com/{0}/mods/{1}?tab=images", Nexus.GameDomain, m.Id)); }

		if (_nexusDetailTab == 1) { DrawImages(new Rect(x, ty + 48 * _s, wrap, r.yMax - ty - 48 * _s), d.Images, ref _nexusViewer); return; }

		var desc = new Rect(x, ty + 48 * _s, wrap, r.yMax - ty - 48 * _s);
		float dw = wrap - 30 * _s;
		string text = d.Description.Length > 0 ? d.Description : (m.Summary.Length > 0 ? m.Summary : "No description.");
		float th = _wrap.CalcHeight(Lang.C(text), dw);

		// The current file first, then the optional ones that go with it.
		var files = d.Files.Where(f => f.IsCurrent).Concat(d.Files.Where(f => !f.IsCurrent).Take(6)).ToList();
		// A changelog is often longer than the description runs, so the space has to fit each one rather than a guess.
		var rows = new List<float>();
		// Each file row needs 64 units for its name and details, plus the wrapped height of its
		// text, measured 220 units narrower than the row, as it is drawn, to leave room for the install button.
		float FileH(NexusFile f, float w) { string t = FileText(f); return 64 * _s + (t.Length > 0 ? _wrapSmall.CalcHeight(Lang.C(t), w - 220 * _s) + 8 * _s : 0); }
		foreach (var f in files) rows.Add(FileH(f, dw));
		// The total must use the same spacings as the drawing loop below (20 after the text, 40
		// after the heading, 10 between files), or the scroll area ends too early or too late.
		float total = th + 60 * _s + rows.Sum() + files.Count * 10 * _s + 20 * _s;

		var scroll = BeginScroll(desc, total);
		float cy = scroll.y;
		Lbl(new Rect(0, cy, dw, th), text, _wrap);
		cy += th + 20 * _s;
		Lbl(new Rect(0, cy, dw, 28 * _s), "Files", Tint(_bold, CAccent));
		cy += 40 * _s;
		for (int i = 0; i < files.Count; i++)
		{
			var f = files[i];
			var row = new Rect(0, cy, dw, rows[i]);
			// Only file rows near the visible area are drawn, but cy still moves past every row so
			// later rows keep their places.
			if (row.yMax > -20 && row.y < desc.height + 20)
			{
				Fill(row, CRow, 12 * _s);
				string kind = f.Category == "MAIN" ? "Main" : f.Category == "OPTIONAL" ? "Optional" : f.Category == "UPDATE" ? "Update" : f.Category == "MISCELLANEOUS" ? "Extra" : "Old version";
				Lbl(new Rect(row.x + 16 * _s, row.y + 8 * _s, row.width - 220 * _s, 26 * _s), f.Name + (f.Version.Length > 0 ? "  v" + f.Version.TrimStart('v') : ""), _bold);
				// Bytes are shown in binary megabytes: 1048576 bytes shows as 1 MB.
				Lbl(new Rect(row.x + 16 * _s, row.y + 34 * _s, row.width - 220 * _s, 22 * _s), string.Format("{0}  ·  {1:d MMM yyyy}", kind, f.Date) + (f.Size > 0 ? string.Format("  ·  {0:0.#} MB", f.Size / 1048576f) : ""), Tint(_small, f.IsCurrent ? CMuted : CWarn));
				string ft = FileText(f);
				if (ft.Length > 0) Lbl(new Rect(row.x + 16 * _s, row.y + 60 * _s, row.width - 220 * _s, row.height - 64 * _s), ft, _wrapSmall);
				var install = new Rect(row.xMax - 196 * _s, row.y + 12 * _s, 182 * _s, 40 * _s);
				// A downloader that can queue installs any single file; otherwise only the current
				// file gets a button, and it installs the mod as a whole.
				if (Downloader.CanQueue) { if (Btn(install, "Install this one", f.IsCurrent)) InstallFile(m.Id, f.Id); }
				else if (f.IsCurrent && Btn(install, "Install", true)) InstallFromNexus(m.Id);
			}
			cy += rows[i] + 10 * _s;
		}
		EndScroll();
	}

	// What a Nexus file says about itself for those who want a summary or a changelog.
	static string FileText(NexusFile f)
	{
		var bits = new List<string>();
		// Newlines are flattened so each part stays one paragraph; the single newline in the join
		// below then separates description from changes.
		if (f.Description.Length > 0) bits.Add(Clip(f.Description.Replace("\n", "  "), 260));
		// At most six changelog entries are shown, each clipped to 120 characters.
		if (f.Changelog.Count > 0) bits.Add("Changes:  " + string.Join("   •  ", f.Changelog.Take(6).Select(c => Clip(c.Replace("\n", " "), 120)).ToArray()));
		return string.Join("\n", bits.ToArray());
	}

	void OpenStore()
	{
		// Try the Store app itself on the product, and fall back to the website if that link ever stops working.
		try { Application.OpenURL(AppFetcher.StoreLink); Toast("Opening Nomad Mod Downloader in the Microsoft Store…", true); }
		catch { Application.OpenURL(AppFetcher.StorePage); }
	}

	void GetDownloader()
	{
		if (AppFetcher.Busy) return;
		Toast("Getting Nomad Mod Downloader from GitHub…", true);
		AppFetcher.Start(_host, (ok, msg) =>
		{
			Toast(ok ? msg : msg + " You can also get it from the Microsoft Store, or from GitHub: " + AppFetcher.ReleasesPage, ok);
		});
	}

	void ProgressBar(Rect r, float p)
	{
		Fill(r, CField, 11 * _s);
		// The bar is never narrower than 22 units, so it stays visible at 0% with its rounded ends
		// intact.
		Fill(new Rect(r.x, r.y, Mathf.Max(22 * _s, r.width * Mathf.Clamp01(p)), r.height), CAccent, 11 * _s);
		string size = AppFetcher.Size > 0 ? string.Format("  {0:0} / {1:0} MB", AppFetcher.Size * Mathf.Clamp01(p) / 1048576f, AppFetcher.Size / 1048576f) : "";
		// The text switches to the dark ink once the filled bar reaches past the middle, behind
		// the centered label.
		Lbl(r, string.Format("{0:0}%{1}", p * 100f, size), Center(_smallBold, p > 0.5f ? CInk : CText));
	}

	// Updates a mod from where its update comes from: the community site, or Nexus.
	void UpdateMod(ModEntry m)
	{
		if (m.UpdateFrom == Community.HostName)
		{
			// A mod not yet tied to the community site uses its alternate id; when it has neither
			// id, nothing happens.
			int id = m.SiteId > 0 ? m.SiteId : m.AltSiteId;
			if (id <= 0) return;
			// The old copy is only removed when the mod moves to the community site for the first
			// time (SiteId of 0), after the new copy is installed.
			InstallFromSite(id, 0, m.Name, m.SiteId == 0 ? new Action(() =>
			{
				Activity.Add("Switched " + m.Name + " to " + Community.HostName);
				RemoveOldCopy(m);
			}) : null);
		}
		else if (m.NexusId > 0) InstallFromNexus(m.NexusId);
	}

	// Removes the old copy of a mod once its new copy is in, unless it already sits where the new one goes.
	void RemoveOldCopy(ModEntry m)
	{
		string folder = "BepInEx/plugins/" + Community.SafeName(m.Name);
		// If the old copy already lives in the folder the new one will use, removing it would
		// delete the fresh install, so it is kept.
		if (m.Rel.Equals(folder, StringComparison.OrdinalIgnoreCase) || m.Rel.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)) return;
		_cat.Remove(m);
		// Earlier verdicts were made with the old copy present, so they are cleared once it is
		// gone.
		_cat.ForgetVerdicts();
	}

	// The one path for installing a mod from Nexus: through the downloader, or the mod's page when that can't be used.
	void InstallFromNexus(int modId)
	{
		// A save backup is made before any install attempt, including one that ends on the web
		// page or with the outdated warning.
		SaveBackups.Create("before installing a mod");
		Activity.Add(string.Format("Asked to install mod #{0}", modId));
		// An outdated downloader stops the install here, since an old build rejects the install
		// link and the user would be left with nothing.
		if (Downloader.IsOutdated(out var old))
		{
			Toast(string.Format("Your Nomad Mod Downloader is v{0}. Use Update downloader above, then press Install again.", old), false);
			return;
		}
		if (Downloader.Install(modId))
		{
			Toast("Opened in Nomad Mod Downloader — click Nexus's download button there and it installs.", true);
			return;
		}
		// No downloader, or it went away — the page is the fallback and says what to do.
		Application.OpenURL(string.Format("https://www.nexusmods.com/{0}/mods/{1}?tab=files", Nexus.GameDomain, modId));
		Toast("Opened the mod on Nexus. Press Get the downloader above to install with one click.", false);
	}
}
