/*
 * Sends every HTTP call through one lazily created instance and turns the status code into either
 * a typed result or an exception. Get, Post, Put and Delete each build a UnityWebRequest for the
 * full URL, and Post and Put also attach the body as UTF-8 JSON. Each then hands the request to
 * SendRequestAsync, which adds the bearer token, polls until the request is done, and sorts the
 * outcome. A 401 returns default. A 409 or 426 has its body deserialized into T. Other HTTP errors
 * and transport failures throw. A success with an empty body returns default, so callers must
 * treat default as a possible result.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Zentraler API-HTTP-Client (Singleton).
/// Kapselt alle Unity-HTTP-Aufrufe (UnityWebRequest) und die Durchsetzung der
/// Versionssperre (HTTP 426).
/// </summary>
public class BaseApiClient
{
    private static BaseApiClient _instance;
    /// <summary>
    /// The instance is created on first access without locking; the private constructor below keeps
    /// it the only one.
    /// </summary>
    public static BaseApiClient Instance => _instance ?? (_instance = new BaseApiClient());

    //Add Current UserGUID zur laufzeit
    public Guid CurrentUserId { get; set; }

    public string BaseUrl { get; set; } = "https://api.example";
    /// <summary>
    /// When the token is empty, SendRequestAsync sends no Authorization header.
    /// </summary>
    public string JwtToken { get; set; } = "";

    private BaseApiClient() { }

    public async Task<T> GetAsync<T>(string endpoint)
    {
        // The `using` declaration disposes the request only after the awaited send has fully
        // finished.
        using var req = UnityWebRequest.Get(FullUrl(endpoint));
        return await SendRequestAsync<T>(req, "GET");
    }

    public async Task<T> PostAsync<T>(string endpoint, object body)
    {
        // The body is serialized with Newtonsoft.Json; a null body becomes the JSON text "null".
        string json = JsonConvert.SerializeObject(body);
        using var req = new UnityWebRequest(FullUrl(endpoint), "POST");
        req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Content-Type", "application/json");
        return await SendRequestAsync<T>(req, "POST");
    }

    public async Task<T> PutAsync<T>(string endpoint, object body)
    {
        string json = JsonConvert.SerializeObject(body);
        using var req = new UnityWebRequest(FullUrl(endpoint), "PUT");
        req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Content-Type", "application/json");
        return await SendRequestAsync<T>(req, "PUT");
    }

    public async Task DeleteAsync(string endpoint)
    {
        using var req = UnityWebRequest.Delete(FullUrl(endpoint));
        // T is object and the result is discarded, so callers learn of failures only through
        // exceptions; a 401 passes silently.
        await SendRequestAsync<object>(req, "DELETE");
    }

    // ----------------------------------------------------------------------------------

    private async Task<T> SendRequestAsync<T>(UnityWebRequest req, string method)
    {
        // The header is added per request, so a token change applies from the next call on.
        if (!string.IsNullOrEmpty(JwtToken))
        {
            req.SetRequestHeader("Authorization", $"Bearer {JwtToken}");
        }

        // Completion is checked about every 10 ms instead of awaiting the operation directly.
        var asyncOp = req.SendWebRequest();
        while (!asyncOp.isDone)
            await Task.Delay(10);

        // WICHTIG: Wir fangen alle relevanten Antwortcodes zuerst ab
        if (req.result == UnityWebRequest.Result.ProtocolError)
        {
            // Prefers the response body and falls back to Unity's error text when there is no
            // body.
            string responseBody = req.downloadHandler?.text ?? req.error;

            // HTTP 426 (Upgrade Required) & 409 (Conflict) haben ggf. Body
            Debug.LogWarning(
                $"{method} {req.url} → {req.responseCode}: {responseBody}");

            // 401 Handling...
            if (req.responseCode == 401) return default;

            // 426 (Update) und 409 (Conflict) müssen den Body lesen, auch wenn req.result
            // im ProtocolError-Status ist (was weit entfernt von Success ist).
            if (req.responseCode == 426 || req.responseCode == 409)
            {
                // Prüfung auf leeren Body vor dem Deserialisieren
                if (string.IsNullOrEmpty(responseBody))
                {
                    return default(T); // Leerer Body: Bei 409 ist das erwartet und löst Fallback aus.
                }

                try
                {
                    // Deserialisierung versuchen
                    return JsonConvert.DeserializeObject<T>(responseBody);
                }
                catch (JsonException e)
                {
                    // Here a parse error is logged and swallowed as default, unlike the success
                    // path, which rethrows.
                    Debug.LogError($"JSON Parse Fehler ({req.responseCode}): " + e.Message);
                    return default;
                }
            }

            // Alle anderen Fehlercodes (404, 500 etc.) werden zur Exception
            throw new Exception(
                $"Server-Fehler {req.responseCode}: {responseBody}");
        }

        // Connection and data-processing failures land here, since protocol errors were already
        // handled above.
        if (req.result != UnityWebRequest.Result.Success)
            throw new Exception($"{method} failed: {req.error}\n{req.downloadHandler?.text}");

        // Fall: Erfolgreicher Request (200 OK)
        if (string.IsNullOrEmpty(req.downloadHandler?.text))
            return default;

        try
        {
            return JsonConvert.DeserializeObject<T>(req.downloadHandler.text);
        }
        catch (JsonException e)
        {
            Debug.LogError("JSON Parse Fehler: " + e.Message);
            throw;
        }
    }

    private string FullUrl(string endpoint)
    {
        // Relative endpoints are joined with exactly one slash: BaseUrl "x/api/" plus "/items"
        // gives "x/api/items". Anything starting with "http" is used unchanged, and a null
        // endpoint throws at StartsWith.
        if (!endpoint.StartsWith("http"))
            return BaseUrl.TrimEnd('/') + "/" + endpoint.TrimStart('/');
        return endpoint;
    }
}
