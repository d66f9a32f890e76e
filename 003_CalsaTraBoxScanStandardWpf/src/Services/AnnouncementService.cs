/*
 * Fetches one remote notice and keeps it on disk. CheckAsync downloads the notice, drops it if it
 * is incomplete, stores it as the last notice and hides a dismissed id unless the check is manual.
 * CachedAnnouncement serves the stored notice when a fetch fails. Dismiss adds an id to the stored
 * list. Each call reads the whole state file, and WriteState replaces it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace CalsaTra.BoxScan.Standard.Wpf.Services;

public sealed record BoxScanAnnouncement(string Id, string Message, string ButtonText, Uri Url);

/// <summary>
/// Fetches the R5 notice JSON ({Id, Message, ButtonText, Url}) from the address in the assembly's
/// AnnouncementUrl metadata, and keeps the last notice and the dismissed ids in the settings
/// folder. A dismissed notice comes back only when the user checks by hand.
/// </summary>
public sealed class AnnouncementService : IDisposable
{
	private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

	private readonly string _path = Path.Combine(BuildIdentity.GetSettingsDirectory(), "announcement.json");

	public async Task<(BoxScanAnnouncement Notice, bool Failed)> CheckAsync(bool manual)
	{
		// The state is read before the fetch, so the dismissed list checked below is the same one
		// that is written back with the new Last.
		NoticeState state = ReadState();
		BoxScanAnnouncement notice;
		try
		{
			string json = await _httpClient.GetStringAsync(BuildIdentity.Metadata("AnnouncementUrl"));
			notice = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<BoxScanAnnouncement>(json);
		}
		catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException || ex is InvalidOperationException)
		{
			// On a failed fetch the state file is left as it is, and the cached notice comes back
			// only if it was not dismissed, even when manual is true.
			return (CachedAnnouncement(), true);
		}
		// A notice that lacks an Id, a Message or a Url counts as none, so the write below also
		// clears the stored last notice.
		if (string.IsNullOrWhiteSpace(notice?.Id) || string.IsNullOrWhiteSpace(notice.Message) || notice.Url == null)
		{
			notice = null;
		}
		WriteState(state with { Last = notice });
		// Example: if the dismissed list is ["a"] and the fetched Id is "a", an automatic check
		// gives null and a manual check gives the notice; Failed is false either way.
		return (notice != null && (manual || !state.Dismissed.Contains(notice.Id)) ? notice : null, false);
	}

	public BoxScanAnnouncement CachedAnnouncement()
	{
		NoticeState state = ReadState();
		return state.Last != null && !state.Dismissed.Contains(state.Last.Id) ? state.Last : null;
	}

	public void Dismiss(string id)
	{
		NoticeState state = ReadState();
		if (!state.Dismissed.Contains(id))
		{
			state.Dismissed.Add(id);
			WriteState(state);
		}
	}

	public void Dispose()
	{
		_httpClient.Dispose();
	}

	private NoticeState ReadState()
	{
		try
		{
			// A missing file, or one that cannot be parsed or read, gives an empty state with no
			// last notice and no dismissed ids.
			return File.Exists(_path) ? JsonSerializer.Deserialize<NoticeState>(File.ReadAllText(_path)) : new NoticeState(null, new List<string>());
		}
		catch (Exception ex) when (ex is JsonException || ex is IOException)
		{
			return new NoticeState(null, new List<string>());
		}
	}

	private void WriteState(NoticeState state)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(_path));
		// IO errors here are not caught, so they reach the caller of CheckAsync or Dismiss.
		File.WriteAllText(_path, JsonSerializer.Serialize(state));
	}

	private sealed record NoticeState(BoxScanAnnouncement Last, List<string> Dismissed);
}
