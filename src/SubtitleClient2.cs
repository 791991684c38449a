/*
 * Finds and downloads subtitles for a video through an XML-RPC style API client, logging in on
 * demand and caching the session token for five minutes. A search can key on a content hash of the
 * file's first and last 64 KB plus its length, on the file name, and on title, season and episode
 * parsed from that name. The later keys are tried only while some requested language still lacks a
 * result. Raw server entries are parsed into per-language lists, merged across stages, sorted by
 * file-name distance or rating, and returned as Subtitle lists. A shared semaphore caps concurrent
 * server calls at ten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// www.opensubtitles.org API
/// </summary>
public sealed class SubtitleClient2
{
	#region Fields

	private string _name;
	private string _password;
	private string[] _languages;
	private string _userAgent;
	private IClientObserver _logger;
	/// <summary>
	/// Session token from the last successful login; null or empty means a new login is needed.
	/// Reads and writes that clear it go through _tokenSyncObj.
	/// </summary>
	private string _token;
	/// <summary>
	/// Local time of the login that produced _token, compared against _sessionLifeTime to expire
	/// it.
	/// </summary>
	private DateTime _tokenCreated;
	private readonly ApiClient _apiClient;
	private readonly object _tokenSyncObj = new object();
	/// <summary>
	/// Shared by search and download requests, so together they never have more than ten server
	/// calls in flight.
	/// </summary>
	private readonly SemaphoreSlim _httpSemaphore = new SemaphoreSlim(10); //max 10 for http requests
	/// <summary>
	/// Static, so every instance uses the same lifetime: a token created six minutes ago is dropped
	/// and a fresh login is made.
	/// </summary>
	private static TimeSpan _sessionLifeTime = TimeSpan.FromMinutes(5);

	#endregion

	#region Constructors

	public SubtitleClient2(string userAgent = null)
	{
		// The API client must exist before SetUserAgent runs, because that setter pushes headers
		// into it.
		_apiClient = new ApiClient(GetServerUri());
		SetUserAgent(userAgent);
	}

	#endregion

	#region Properties

	public string GetUserName()
	{
		return _name;
	}

	public void SetUserName(string name)
	{
		_name = name;
	}

	public string GetPassword()
	{
		return _password;
	}

	public void SetPassword(string password)
	{
		_password = password;
	}

	public string[] GetLanguages()
	{
		return _languages;
	}

	public void SetLanguages(string[] languages)
	{
		_languages = languages;
	}

	public string GetUserAgent()
	{
		return _userAgent;
	}

	public void SetUserAgent(string userAgent)
	{
		_userAgent = userAgent;
		// A null or empty agent passes null to the client instead of a header dictionary with an
		// empty value.
		_apiClient.SetHeaders(!String.IsNullOrEmpty(userAgent)
			? new Dictionary<String, String> { { HttpRequestHeader.UserAgent.ToString(), _userAgent } }
			: null);
	}

	public IClientObserver GetLogger()
	{
		return _logger;
	}

	public void SetLogger(IClientObserver logger)
	{
		_logger = logger;
		// The same observer goes to the API client, so both client and wrapper log through it.
		_apiClient.SetObserver(logger);
	}

	#endregion

	#region Static methods

	/// <summary>
	/// Reads from the stream until the buffer is full or the stream ends
	/// </summary>
	private static async Task<int> FillBufferAsync(Stream stream, byte[] buffer)
	{
		int offset = 0;
		// ReadAsync may return fewer bytes than asked, so the loop repeats until the buffer is
		// full; a shorter count is returned only when the stream ends.
		while (offset < buffer.Length)
		{
			int read = await stream.ReadAsync(buffer, offset, buffer.Length - offset);
			if (read == 0)
			{
				break;
			}
			offset += read;
		}
		return offset;
	}

	public static async Task<Tuple<string, long>> ComputeHashAsync(MediaFile mediaFile)
	{
		// Runs the media file's own hash and length calls on a worker thread so the caller is not
		// blocked by file access.
		return await Task.Run(() => new Tuple<string, long>(mediaFile.GetHash(), mediaFile.GetLength()));
	}

	/// <summary>
	/// Computes a Int64 hash value for the specified stream
	/// </summary>
	/// <param name="inputStream"></param>
	/// <returns></returns>
	public static async Task<Tuple<string, long>> ComputeHashAsync(Stream inputStream)
	{
		// A MemoryStream is always seekable, so the recursive call takes the seekable path and
		// does not recurse again.
		if (!inputStream.CanSeek)
		{
			//stream might not be seekable (i.e. network streams, etc), in this case, we have copy to a memory stream first
			using (var ms = new MemoryStream())
			{
				inputStream.CopyTo(ms);
				return await ComputeHashAsync(ms);
			}
		}

		long length = inputStream.Length;
		// The hash starts from the length and then adds every 8-byte little-endian word of the
		// first and last 64 KB, wrapping modulo 2^64 on overflow.
		ulong hash = (ulong)length;

		byte[] buffer = new byte[65536];

		//Set position of the stream to 0
		inputStream.Position = 0;

		int buffReadCount = await FillBufferAsync(inputStream, buffer);
		// When the read count is not a multiple of 8, the last word also takes the zero bytes that
		// follow it in the buffer.
		for (int i = 0; i < buffReadCount; i += 8)
		{
			hash += BitConverter.ToUInt64(buffer, i);
		}

		//Set position of the stream to streamSize - 65536
		inputStream.Position = Math.Max(0, length - 65536);

		// A fresh zeroed buffer keeps bytes left over from the first read out of the final partial
		// word.
		buffer = new byte[65536];

		//read again
		buffReadCount = await FillBufferAsync(inputStream, buffer);
		for (int i = 0; i < buffReadCount; i += 8)
		{
			hash += BitConverter.ToUInt64(buffer, i);
		}

		//Little endian to Big endian
		byte[] bytes = BitConverter.GetBytes(hash);
		// Reversing the bytes puts the most significant byte first, so the 8 bytes become 16
		// lowercase hex characters.
		Array.Reverse(bytes);

		return new Tuple<string, long>(BytesToHex(bytes), length);
	}

	public static Uri GetServerUri()
	{
		return new Uri(StringResolver.Resolve(1282399627));
	}

	#endregion

	#region Methods

	public async Task<bool> EnsureLoggedInAsync()
	{
		// An await cannot appear inside a lock, so only the token check and expiry happen under it
		// and the login call runs outside.
		lock (_tokenSyncObj)
		{
			if (!String.IsNullOrEmpty(_token))
			{
				// A token is still valid when its creation time plus the lifetime is not earlier
				// than now; an older one is cleared so a new login follows.
				if (_tokenCreated.Add(_sessionLifeTime).CompareTo(DateTime.Now) < 0)
				{
					_token = null;
				}
				else
				{
					return true;
				}
			}
		}

		// Blank credentials are sent as empty strings.
		string username = String.IsNullOrWhiteSpace(GetUserName()) ? String.Empty : GetUserName();
		string password = String.IsNullOrWhiteSpace(GetPassword()) ? String.Empty : GetPassword();
		string language = GetLoginLanguage();

		object[] loginResult = await _apiClient.FetchAsync("LogIn", new object[] { username, password, language, GetUserAgent() ?? String.Empty });

		if (loginResult != null && loginResult.Length != 0)
		{
			var resultDict = loginResult[0] as IDictionary<string, object>;

			if (resultDict != null && resultDict.ContainsKey(StringResolver.Resolve(1282399248)))
			{
				string token = resultDict[StringResolver.Resolve(1282399248)] as string;

				if (!String.IsNullOrEmpty(token))
				{
					// The status entry is optional; without it, a non-empty token alone counts as
					// success.
					if (resultDict.ContainsKey(StringResolver.Resolve(1282399244)))
					{
						string status = resultDict[StringResolver.Resolve(1282399244)] as string;

						// A non-empty status that lacks the resolved marker text rejects the login
						// even though a token came back.
						if (!String.IsNullOrEmpty(status) && !status.Contains(StringResolver.Resolve(1282399739)))
						{
							return false;
						}
					}

					// The token is stored without the lock, so a concurrent ClearToken may run
					// before or after this assignment.
					_token = token;
					_tokenCreated = DateTime.Now;
					return true;
				}
			}
		}

		return false;
	}

	public void ClearToken()
	{
		lock (_tokenSyncObj)
		{
			_token = null;
		}
	}

	/// <summary>
	/// Logs in, retrying without user name and password if the login with them fails
	/// </summary>
	public async Task<bool> FallBackToAnonymousAsync()
	{
		bool success = await EnsureLoggedInAsync();

		// The fallback clears the stored credentials on the instance, so every later call on this
		// client also logs in without them.
		if (!success && !String.IsNullOrEmpty(GetUserName()) && !String.IsNullOrEmpty(GetPassword()))
		{
			SetUserName(null);
			SetPassword(null);
			return await EnsureLoggedInAsync();
		}

		return success;
	}

	/// <summary>
	/// Search all matching subtitles and return a list of Subtitle objects sorted by Language
	/// </summary>
	/// <returns>List of languages and their respective movies</returns>
	private async Task<Dictionary<string, List<Subtitle>>> SearchSubtitlesAsync(Tuple<string, long> hashInfo, string fileName, SearchQueryMode searchQueryMode)
	{
		// Returns null, not an empty dictionary, when neither the credentialed nor the anonymous
		// login succeeds.
		if (!await FallBackToAnonymousAsync())
		{
			return null;
		}

		EpisodeParser movie = null;
		string movieName = String.Empty;

		if (!String.IsNullOrEmpty(fileName))
		{
			movieName = Path.GetFileNameWithoutExtension(fileName);
			if (!String.IsNullOrEmpty(movieName))
			{
				// The parser is built only from a non-empty file name; with no name, result
				// filtering and distance ranking are skipped later.
				movie = new EpisodeParser(movieName);
			}
		}

		var foundSubtitles = new Dictionary<string, List<SubtitleResult>>();

		if (hashInfo != null)
		{
			var hashParams = new Dictionary<string, object>
			{
				{ "moviehash", hashInfo.Item1 },
				{ "moviebytesize", Convert.ToString(hashInfo.Item2) }
			};

			var foundSubsHash = await SendSearchRequestAsync(movie, hashParams);

			// The hash stage runs only when a hash was computed; the name and episode stages run
			// only while IsBestResult reports a missing language.
			LogSearchResults(movieName, "0 moviehash", hashParams, foundSubsHash);

			MergeDictionaries(foundSubtitles, foundSubsHash);
		}

		// IsBestResult returns true while a further search is still needed, so the name query runs
		// only when the hash results leave a gap.
		if (movieName != String.Empty && IsBestResult(foundSubtitles, searchQueryMode))
		{
			Dictionary<string, object> queryParams = new Dictionary<string, object>();
			queryParams.Add("query", movieName);

			var foundSubsName = await SendSearchRequestAsync(movie, queryParams);
			LogSearchResults(movieName, "query", queryParams, foundSubsName);
			MergeDictionaries(foundSubtitles, foundSubsName);

			// The episode stage needs a parsed title and non-negative season and episode, and runs
			// only if gaps remain after the name query.
			if (IsBestResult(foundSubtitles, searchQueryMode) && movie != null && !String.IsNullOrEmpty(movie.GetTitle()) && movie.GetSeason() >= 0 && movie.GetEpisode() >= 0)
			{
				Dictionary<string, object> episodeParams = new Dictionary<string, object>();
				episodeParams.Add(StringResolver.Resolve(1282399347), movie.GetTitle());
				episodeParams.Add(StringResolver.Resolve(1282399343), movie.GetSeason());
				episodeParams.Add(StringResolver.Resolve(1282399322), movie.GetEpisode());

				var foundSubsEpisode = await SendSearchRequestAsync(movie, episodeParams);
				LogSearchResults(movieName, StringResolver.Resolve(1282399304), episodeParams, foundSubsEpisode);
				// Each stage's results are appended, so an entry found by more than one stage
				// appears more than once.
				MergeDictionaries(foundSubtitles, foundSubsEpisode);
			}
		}

		return OrderSubtitles(foundSubtitles);
	}

	public async Task<Dictionary<string, List<Subtitle>>> SearchSubtitlesAsync(Stream stream, string query, SearchQueryMode searchQueryMode)
	{
		Tuple<string, long> hashInfo = null;

		if (stream != null)
		{
			hashInfo = await ComputeHashAsync(stream);
		}

		return await SearchSubtitlesAsync(hashInfo, query, searchQueryMode);
	}

	public async Task<Dictionary<string, List<Subtitle>>> SearchSubtitlesAsync(MediaFile mediaFile, string query, SearchQueryMode searchQueryMode)
	{
		Tuple<string, long> hashInfo = null;

		if (mediaFile != null)
		{
			hashInfo = await ComputeHashAsync(mediaFile);
		}

		return await SearchSubtitlesAsync(hashInfo, query, searchQueryMode);
	}

	public async Task<Dictionary<string, List<Subtitle>>> SearchSubtitlesAsync(Stream stream, SearchQueryMode searchQueryMode)
	{
		return await SearchSubtitlesAsync(stream, null, searchQueryMode);
	}

	public async Task<Dictionary<string, List<Subtitle>>> SearchSubtitlesAsync(MediaFile mediaFile, SearchQueryMode searchQueryMode)
	{
		return await SearchSubtitlesAsync(mediaFile, null, searchQueryMode);
	}

	public async Task<Dictionary<string, List<Subtitle>>> SearchSubtitlesAsync(string query, SearchQueryMode searchQueryMode)
	{
		// The cast selects the private hash overload, so only the name-based stages can run.
		return await SearchSubtitlesAsync((Tuple<string, long>)null, query, searchQueryMode);
	}

	public async Task<Dictionary<string, List<Subtitle>>> SearchEpisodeAsync(string filePath, string imdbId, int season, int episode, SearchQueryMode searchQueryMode)
	{
		if (!await FallBackToAnonymousAsync())
		{
			return null;
		}

		var foundSubtitles = new Dictionary<string, List<SubtitleResult>>();

		// Without an id no request is made and the result is an empty dictionary rather than null.
		if (!String.IsNullOrEmpty(imdbId))
		{
			if (imdbId.StartsWith(StringResolver.Resolve(1282399301), StringComparison.Ordinal))
			{
				// When the id starts with the resolved prefix, its first two characters are
				// dropped.
				imdbId = imdbId.Substring(2);
			}

			Dictionary<string, object> parameters = new Dictionary<string, object>();
			parameters.Add(StringResolver.Resolve(1282399292), imdbId);

			// A negative season or episode leaves that key out of the request.
			if (season >= 0)
			{
				parameters[StringResolver.Resolve(1282399343)] = season.ToString();
			}

			if (episode >= 0)
			{
				parameters[StringResolver.Resolve(1282399322)] = episode.ToString();
			}

			EpisodeParser movie = null;
			string movieName = String.Empty;

			if (!String.IsNullOrEmpty(filePath))
			{
				movieName = Path.GetFileNameWithoutExtension(filePath);
				movie = new EpisodeParser(movieName);
			}

			var foundSubsEpisode = await SendSearchRequestAsync(movie, parameters);
			LogSearchResults(movieName, StringResolver.Resolve(1282399275), parameters, foundSubsEpisode);
			MergeDictionaries(foundSubtitles, foundSubsEpisode);
		}

		Dictionary<string, List<Subtitle>> result = OrderSubtitles(foundSubtitles);

		if (result != null)
		{
			foreach (KeyValuePair<string, List<Subtitle>> pair in result)
			{
				if (pair.Value != null)
				{
					foreach (Subtitle subtitle in pair.Value)
					{
						// Every result from this method is flagged as matched by id, since the id
						// was the search key.
						subtitle.SetMatchedById(true);
					}
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Fetches the chosen subtitle's text by its hash; null when the login fails or the reply holds
	/// no text
	/// </summary>
	public async Task<byte[]> DownloadSubtitleAsync(Subtitle subtitle)
	{
		if (!await FallBackToAnonymousAsync())
		{
			return null;
		}

		// The semaphore is awaited only after the login, so waiting for a slot does not delay the
		// login call.
		await _httpSemaphore.WaitAsync();

		try
		{
			object[] data = await _apiClient.FetchAsync(
				"DownloadSubtitles",
				new object[]
				{
					_token,
					new object[]
					{
						subtitle.GetHash()
					}
				}
			);

			IDictionary<string, object> response = (data != null && data.Length != 0) ? data[0] as IDictionary<string, object> : null;
			object files;
			if (response != null && response.TryGetValue("data", out files) && files is IEnumerable<object>)
			{
				// Only the first entry carrying a string payload is decoded; any further entries
				// are ignored.
				foreach (object entry in (IEnumerable<object>)files)
				{
					IDictionary<string, object> item = entry as IDictionary<string, object>;
					object text;
					// The service sends the file's bytes as Base64.
					if (item != null && item.TryGetValue("data", out text) && text is string)
					{
						return Convert.FromBase64String((string)text);
					}
				}
			}

			return null;
		}
		finally
		{
			// Releasing in finally frees the slot even when the call or the Base64 decode throws.
			_httpSemaphore.Release();
		}
	}

	private async Task<Dictionary<string, List<SubtitleResult>>> SendSearchRequestAsync(EpisodeParser movie, IDictionary<string, object> parameters)
	{
		await _httpSemaphore.WaitAsync();

		try
		{
			// The language filter is written into the caller's dictionary, so it also shows up
			// when that dictionary is logged afterwards.
			parameters["sublanguageid"] = GetSearchLanguages();

			LogInfo(
				"[Subtitles] Server request",
				new object[]
				{
					movie != null ? movie.GetOriginalName() : string.Empty,
					GetFileNamesList(parameters)
				}
			);

			object[] data = await _apiClient.FetchAsync(
				"SearchSubtitles",
				new object[]
				{
					_token,
					new object[]
					{
						parameters
					}
				}
			);

			// Parsing happens while the semaphore slot is still held.
			return ParseSubtitles(movie, data);
		}
		finally
		{
			_httpSemaphore.Release();
		}
	}

	private Dictionary<string, List<SubtitleResult>> ParseSubtitles(EpisodeParser movie, object[] data)
	{
		if (data == null || data.Length == 0)
		{
			return null;
		}

		IDictionary<string, object> response = data[0] as IDictionary<string, object>;
		if (response == null)
		{
			return null;
		}

		// A missing or non-list data value is treated as no results and yields null, which
		// MergeDictionaries skips.
		IEnumerable<object> items = response["data"] as IEnumerable<object>;
		if (items == null)
		{
			// no results
			return null;
		}

		Dictionary<string, List<SubtitleResult>> foundSubs = new Dictionary<string, List<SubtitleResult>>();
		foreach (object entry in items)
		{
			IDictionary<string, object> item = entry as IDictionary<string, object>;
			if (item != null)
			{
				LogInfo("IdSubtitleFile", new object[] { movie != null ? movie.GetOriginalName() : string.Empty, GetFileNamesList(item) });

				object outData;
				// Only entries whose SubBad value equals the resolved marker string are kept.
				if (item.TryGetValue("SubBad", out outData) && ((outData as string) == StringResolver.Resolve(1282398530)))
				{
					string hash = string.Empty;
					if (item.TryGetValue("SubHash", out outData) && !string.IsNullOrEmpty(outData as string))
					{
						hash = outData as string;
					}

					string format = null;
					if (item.TryGetValue("SubFormat", out outData))
					{
						format = (outData as string ?? string.Empty).Trim();
					}

					// An entry is dropped if it lacks a format, a language name, a language id, or
					// a known Language for that id.
					if (!string.IsNullOrEmpty(format))
					{
						string language = null;
						if (item.TryGetValue("LanguageName", out outData))
						{
							language = outData as string;
						}

						if (!string.IsNullOrEmpty(language))
						{
							string isoLanguageCode = null;
							if (item.TryGetValue("SubLanguageID", out outData))
							{
								isoLanguageCode = outData as string;
							}

							if (!string.IsNullOrEmpty(isoLanguageCode))
							{
								Language languageInfo = Language.GetLanguageByISOCode(isoLanguageCode);
								if (languageInfo != null)
								{
									string encoding = string.Empty;
									if (item.TryGetValue("SubEncoding", out outData))
									{
										encoding = (outData as string ?? string.Empty).Trim();
									}

									int fileIndex = -1;
									if (movie != null)
									{
										// With a parsed file name, entries the parser rejects as a
										// different episode are skipped, and the rest take the
										// parser's distance as file index.
										if (!movie.IsSameEpisode(encoding, format))
										{
											continue;
										}

										// Without a parser the file index stays -1, which makes
										// ordering fall back to rating.
										fileIndex = movie.GetDistance(format);
									}

									SubtitleResult searchResult = new SubtitleResult();
									searchResult.SetFileIndex(fileIndex);
									// The rating is the SubRating value converted to an int, or 0
									// when absent.
									searchResult.SetRating(item.TryGetValue("SubRating", out outData) ? ConversionExtensions.ToInt(outData) : 0);

									bool hearingImpaired = false;
									if (item.TryGetValue("SubHearingImpaired", out outData))
									{
										string strValue = outData as string;
										// Any non-empty value other than "0", such as "1", marks
										// the subtitle as hearing impaired.
										hearingImpaired = (!string.IsNullOrEmpty(strValue) && (strValue != "0"));
									}

									searchResult.Subtitle = new Subtitle(language, format, StringResolver.Resolve(1282398530), hash, languageInfo.GetCode(), hearingImpaired, false);

									List<SubtitleResult> subSearchResults;

									// Results are grouped by the language's code, not by the raw
									// SubLanguageID the server sent.
									if (!foundSubs.TryGetValue(languageInfo.GetCode(), out subSearchResults))
									{
										subSearchResults = new List<SubtitleResult>();
										foundSubs[languageInfo.GetCode()] = subSearchResults;
									}

									subSearchResults.Add(searchResult);
								}
							}
						}
					}
				}
			}
		}

		return foundSubs;
	}

	/// <summary>
	/// Merge dictionaries
	/// </summary>
	/// <param name="target"></param>
	/// <param name="source"></param>
	private static void MergeDictionaries(IDictionary<string, List<SubtitleResult>> target, IDictionary<string, List<SubtitleResult>> source)
	{
		if (source == null)
		{
			return;
		}

		//iterating through all found subs
		foreach (string lng in source.Keys)
		{
			List<SubtitleResult> lst;
			if (!target.TryGetValue(lng, out lst))
			{
				lst = new List<SubtitleResult>();
				target[lng] = lst;
			}

			// New keys get their own list, so the target never shares a list object with the
			// source.
			lst.AddRange(source[lng]);
		}
	}

	/// <summary>
	/// Order subtitles
	/// </summary>
	/// <param name="foundSubs"></param>
	/// <returns></returns>
	private static Dictionary<string, List<Subtitle>> OrderSubtitles(Dictionary<string, List<SubtitleResult>> foundSubs)
	{
		Dictionary<string, List<Subtitle>> res = new Dictionary<string, List<Subtitle>>();
		foreach (KeyValuePair<string, List<SubtitleResult>> pair in foundSubs)
		{
			// The list is sorted in place, so the caller's SubtitleResult lists are reordered too.
			pair.Value.Sort(delegate(SubtitleResult x, SubtitleResult y)
			{
				// Two indexed entries sort by index ascending, so indexes 3 and 1 give 2 and index
				// 1 comes first. Otherwise rating descends: ratings 7 and 4 give 4 - 7 = -3, so 7
				// comes first.
				if ((x.GetFileIndex() != -1) && (y.GetFileIndex() != -1))
				{
					return x.GetFileIndex() - y.GetFileIndex(); //ascending
				}
				else
				{
					return y.GetRating() - x.GetRating(); //descending
				}
			});

			var lst = new List<Subtitle>();
			foreach (SubtitleResult subFile in pair.Value)
			{
				lst.Add(subFile.Subtitle);
			}

			res[pair.Key] = lst;
		}

		return res;
	}

	/// <summary>
	/// Returns true while a further search is needed: some configured language has no results, or
	/// lacks the exact or approximate match the mode asks for.
	/// </summary>
	private bool IsBestResult(IDictionary<string, List<SubtitleResult>> found, SearchQueryMode mode)
	{
		//returns true while a further search is needed for any of the requested languages
		foreach (string lng in GetLanguages() ?? new string[0])
		{
			List<SubtitleResult> lst;
			if (!found.TryGetValue(lng, out lst) || lst.Count == 0)
			{
				return true;
			}

			if ((mode & SearchQueryMode.ExactFileMatch) == SearchQueryMode.ExactFileMatch)
			{
				// With both mode flags set, a language needs at least one exact and one
				// approximate match before it counts as satisfied.
				if (lst.FindAll(x => x.Subtitle.IsExactFileMatch()).Count == 0)
				{
					return true;
				}
			}

			if ((mode & SearchQueryMode.ApproximateMatch) == SearchQueryMode.ApproximateMatch)
			{
				if (lst.FindAll(x => !x.Subtitle.IsExactFileMatch()).Count == 0)
				{
					return true;
				}
			}
		}

		return false;
	}

	#endregion

	#region Private helper methods

	private string GetLoginLanguage()
	{
		// The first recognised configured language is used, then the first default language, then
		// the resolved fallback code.
		Language[] languages = Language.GetLanguages(GetLanguages());
		if (languages != null && languages.Length != 0)
		{
			return languages[0].GetCode();
		}

		Language[] defaultLanguages = Language.GetDefaultLanguages();
		if (defaultLanguages != null && defaultLanguages.Length != 0)
		{
			return defaultLanguages[0].GetCode();
		}

		return StringResolver.Resolve(1282399588);
	}

	private string GetSearchLanguages()
	{
		List<string> codes = new List<string>();
		if (GetLanguages() != null)
		{
			foreach (string code in GetLanguages())
			{
				// Unknown codes are skipped; two known codes produce their two search codes joined
				// as "a,b".
				Language language = Language.GetLanguage(code);
				if (language != null)
				{
					codes.Add(language.GetSearchCode());
				}
			}
		}

		if (codes.Count == 0)
		{
			// When nothing is recognised, the resolved fallback language is searched so the
			// request always names at least one language.
			codes.Add(Language.GetLanguage(StringResolver.Resolve(1282399588)).GetSearchCode());
		}

		return string.Join(",", codes);
	}

	private static string BytesToHex(byte[] bytes)
	{
		var buffer = new StringBuilder();
		for (var i = 0; i < bytes.Length; i++)
		{
			// Each byte becomes two lowercase hex digits, so 8 bytes give 16 characters.
			buffer.Append(bytes[i].ToString("x2"));
		}
		return buffer.ToString();
	}

	/// <summary>
	/// Formats any dictionary as "key: value" pairs separated by commas, using each value's
	/// ToString.
	/// </summary>
	private static string GetFileNamesList(IDictionary<string, object> dict)
	{
		var sb = new StringBuilder();
		foreach (var pair in dict)
		{
			if (sb.Length > 0)
			{
				sb.Append(", ");
			}
			sb.AppendFormat("{0}: {1}", pair.Key, pair.Value);
		}
		return sb.ToString();
	}

	private void LogSearchResults(string movieName, string caller, Dictionary<string, object> query, Dictionary<string, List<SubtitleResult>> results)
	{
		int count = 0;

		StringBuilder sb = new StringBuilder();
		if (results != null)
		{
			foreach (var pair in results)
			{
				// The count totals results over all languages, while the builder gets one line per
				// language followed by its subtitles.
				count += pair.Value.Count;
				if (sb.Length > 0)
				{
					sb.Append('\n');
				}
				sb.AppendFormat("{0}: {1} results", pair.Key, pair.Value.Count);

				foreach (var item in pair.Value)
				{
					sb.AppendFormat("  {0}", item.Subtitle);
				}
			}
		}

		LogInfo("FindSubtitles", new object[] { movieName, caller, GetFileNamesList(query), count, sb });
	}

	private void LogInfo(string message, object[] args)
	{
		// Logging is skipped while no logger is set.
		if (GetLogger() != null)
		{
			GetLogger().LogInfo(message, args);
		}
	}

	#endregion

	/// <summary>
	/// Carries the ranking data, a file-name distance and a rating, next to each Subtitle;
	/// OrderSubtitles sorts on it and returns only the Subtitle.
	/// </summary>
	private sealed class SubtitleResult
	{
		private Subtitle _subtitle;
		/// <summary>
		/// Lower values are closer file-name matches; -1 means no distance was computed.
		/// </summary>
		private int _fileIndex;
		private int _rating;

		public Subtitle Subtitle
		{
			get { return _subtitle; }
			set { _subtitle = value; }
		}

		public int GetFileIndex()
		{
			return _fileIndex;
		}

		public void SetFileIndex(int fileIndex)
		{
			_fileIndex = fileIndex;
		}

		public int GetRating()
		{
			return _rating;
		}

		public void SetRating(int rating)
		{
			_rating = rating;
		}
	}
}
