/*
 * Counts locks and unlocks both as running totals and as per-day records, saves them as JSON and
 * uploads them to a statistics endpoint. Lock and Unlock update the current day through Today,
 * which appends a new record whenever the last one is not dated today, so Daily gains one entry
 * for each day with activity. Load copies fields from a deserialized instance into this one, Save
 * writes the whole object, and a successful SendStats clears Daily but keeps the totals.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace GateKeeper.Common {
  /// <summary>
  /// DTO to serialize / deserialize event data
  /// </summary>
  public class DailyStatistic {
    public DateTime Day { get; set; }
    public int Locks { get; set; }
    public int Unlocks { get; set; }
    public int Keystrokes { get; set; }
    /// <summary>
    /// Sums the screensaver timeout values passed to Lock, in whatever unit the caller uses.
    /// </summary>
    public int SecureTime { get; set; }

    public DailyStatistic() {
      Day = DateTime.Today;
    }

  }

  public class Statistics {
    public int TotalLocks { get; set; }
    public int TotalUnlocks { get; set; }
    /// <summary>
    /// Ignored by the serializer, so serializing never calls this getter, which could otherwise
    /// append an empty record.
    /// </summary>
    [JsonIgnore]
    public DailyStatistic Today {
      get {
        // If the last record is dated yesterday, or the list is empty, a fresh record for today is
        // appended and then returned.
        if (Daily.Count == 0 || Daily[Daily.Count - 1].Day != DateTime.Today) {
          Daily.Add(new DailyStatistic());
        }
        return Daily[Daily.Count - 1];
      }
    }
    public int TotalKeystrokes { get; set; }
    public int TotalSecureTime { get; set; }

    public List<DailyStatistic> Daily { get; set; }

    public LoginOption LoginOption { get; set; }

    public Statistics() {
      Daily = new List<DailyStatistic>();
    }

    public void Lock(int screensaverTimeout) {
      Today.Locks++;
      TotalLocks++;
      // Each lock credits the full timeout to both today's time and the total.
      Today.SecureTime += screensaverTimeout;
      TotalSecureTime += screensaverTimeout;
    }

    /// <summary>
    /// keys defaults to 0, so an unlock can be counted without any keystrokes.
    /// </summary>
    public void Unlock(int keys = 0) {
      Today.Unlocks++;
      TotalUnlocks++;
      Today.Keystrokes += keys;
      TotalKeystrokes += keys;
    }

    public bool SendStats(Uri url, bool enterprise = false) {
      try {
        WebClient client = new WebClient();
        client.Headers.Add("Accept", "plain/text");
        client.Headers.Add("Content-Type", "application/json");
        // The payload sends the lock and unlock totals, the daily records and the login option,
        // plus the machine name, OS version, assembly version and a source tag; the keystroke and
        // secure-time totals are not included.
        client.UploadString(url, "POST", JsonConvert.SerializeObject(new {
          PCName = Environment.MachineName,
          OSVersion = Environment.OSVersion.Version.ToString(),
          Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
          Source = enterprise ? "enterprise" : "retail",
          TotalLocks,
          TotalUnlocks,
          Daily,
          LoginOption
        }));
        // Cleared only after the upload returns; if the upload throws, Daily is kept for the next
        // attempt.
        Daily.Clear();
        return true;
      } catch (Exception) {
        return false;
      }
    }

    /// <summary>
    /// Loads data from saved file
    /// </summary>
    public bool Load(string path) {
      try {
        // A missing, unreadable or malformed file, or one that deserializes to null, throws inside
        // the try, so the method returns false and this instance is left unchanged.
        Statistics stat = JsonConvert.DeserializeObject<Statistics>(File.ReadAllText(path));
        TotalLocks = stat.TotalLocks;
        TotalUnlocks = stat.TotalUnlocks;
        Daily = stat.Daily;
        LoginOption = stat.LoginOption;
        TotalKeystrokes = stat.TotalKeystrokes;
        TotalSecureTime = stat.TotalSecureTime;
        return true;
      } catch (Exception) {
        return false;
      }
    }

    /// <summary>
    /// Save data to file
    /// </summary>
    public bool Save(string path) {
      try {
        // Creates the parent directory first, so the first save to a new location does not fail.
        if (!Directory.Exists(Path.GetDirectoryName(path))) {
          Directory.CreateDirectory(Path.GetDirectoryName(path));
        }

        File.WriteAllText(path, JsonConvert.SerializeObject(this));
        return true;
      } catch (Exception) {
        return false;
      }
    }

  }
}
