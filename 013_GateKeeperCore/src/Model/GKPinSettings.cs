/*
 * Holds PIN policy settings and uses them to generate random PINs, validate candidate PINs and
 * describe the rules as plain text or HTML. GeneratePIN draws every random choice through
 * NextSecure, which samples a cryptographic generator without modulo bias. GeneratePIN uses only
 * the length and per-class count settings, while ValidatePIN also applies the
 * consecutive-character and disallowed-word rules. ResetRequiredDays is not read here.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Cryptography;

namespace GateKeeper.Core.Model
{
    public class GKPinSettings
    {
        [Key]
        public Guid ID { get; set; } = Guid.NewGuid();

        public int MinimumLength { get; set; } = 4;
        public double ResetRequiredDays { get; set; }
        public int RequiredNumbers { get; set; }
        public int RequiredSpecial { get; set; }
        public int RequiredLower { get; set; }
        public int RequiredUpper { get; set; }
        /// <summary>
        /// With the default of 100, the run check rejects only PINs with a run longer than 100
        /// characters.
        /// </summary>
        public int MaxConsecutiveCharacters { get; set; } = 100;
        /// <summary>
        /// Comma-separated list; entries are trimmed and compared without regard to case.
        /// </summary>
        public string DisallowedWords { get; set; } = "";

        public string GeneratePIN()
        {
            char[] lowerCharacters = "abcdefghijklmnopqrstuvwxyz".ToCharArray();
            char[] upperCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
            char[] specialCharacters = "@#$&*".ToCharArray();

            var pin = "";
            using (var random = RandomNumberGenerator.Create())
            {
                // Characters are appended grouped by class: digits first, then lower-case,
                // upper-case and special, before the final reordering.
                for (var i = 0; i < RequiredNumbers; ++i)
                {
                    pin += NextSecure(random, 0, 10).ToString();
                }
                for (var i = 0; i < RequiredLower; ++i)
                {
                    pin += lowerCharacters[NextSecure(random, 0, lowerCharacters.Length)];
                }
                for (var i = 0; i < RequiredUpper; ++i)
                {
                    pin += upperCharacters[NextSecure(random, 0, upperCharacters.Length)];
                }
                for (var i = 0; i < RequiredSpecial; ++i)
                {
                    pin += specialCharacters[NextSecure(random, 0, specialCharacters.Length)];
                }

                // Pads with digits when the per-class counts add up to less than MinimumLength.
                // For MinimumLength 6 with one upper-case and one special character required, four
                // digits are added.
                while (pin.Length < MinimumLength)
                {
                    pin += NextSecure(random, 0, 10).ToString();
                }

                // OrderBy is stable and puts false keys first, so this splits the characters into
                // two random groups, each keeping its original relative order.
                pin = new string(pin.ToCharArray().OrderBy(s => (NextSecure(random, 0, 2) % 2) == 0).ToArray());
            }
            return pin;
        }

        /// <summary>
        /// Returns a uniform integer in [minValue, maxValue), or minValue when the range is zero.
        /// </summary>
        private static int NextSecure(RandomNumberGenerator random, int minValue, int maxValue)
        {
            var range = (uint)(maxValue - minValue);
            if (range == 0)
            {
                return minValue;
            }

            var buffer = new byte[4];
            // Uses rejection sampling: limit is the largest multiple of range not above
            // uint.MaxValue, so value % range is unbiased. For range 10, limit is 4294967290, and
            // the six values 4294967290 to 4294967295 are redrawn.
            uint limit = uint.MaxValue - uint.MaxValue % range;
            uint value;
            do
            {
                random.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            }
            while (value >= limit);

            return (int)(minValue + value % range);
        }

        public bool ValidatePIN(string pin)
        {
            // pin must be non-null; the length check comes first, so short PINs are rejected
            // without counting.
            if (pin.Length < MinimumLength)
            {
                return false;
            }

            int numberCount = 0;
            int specialCount = 0;
            int lowerCount = 0;
            int upperCount = 0;

            // Only ASCII letters and digits are classified; every other character, including
            // spaces and non-ASCII letters, counts as special.
            for (int i =0; i < pin.Length; ++i)
            {
                if (pin[i] >= 'a' && pin[i] <= 'z')
                {
                    lowerCount += 1;
                    continue;
                }
                if (pin[i] >= 'A' && pin[i] <= 'Z')
                {
                    upperCount += 1;
                    continue;
                }
                if (pin[i] >= '0' && pin[i] <= '9')
                {
                    numberCount += 1;
                    continue;
                }
                specialCount += 1;
            }

            if (numberCount < RequiredNumbers)
            {
                return false;
            }
            if (specialCount < RequiredSpecial)
            {
                return false;
            }
            if (lowerCount < RequiredLower)
            {
                return false;
            }
            if (upperCount < RequiredUpper)
            {
                return false;
            }

            // A value below 2 disables the run check. The three passes catch descending (mod -1),
            // repeated (mod 0) and ascending (mod 1) runs. With a limit of 2, "1234" fails once
            // the ascending run reaches 3 at '3', while "1124" passes.
            if (MaxConsecutiveCharacters >= 2)
            {
                for (int mod = -1; mod <= 1; ++mod)
                {
                    int consecutiveCount = 1;
                    for (int i = 1; i < pin.Length; ++i)
                    {
                        if (pin[i] == pin[i-1] + mod)
                        {
                            consecutiveCount += 1;
                        }
                        else
                        {
                            consecutiveCount = 1;
                        }

                        if (consecutiveCount > MaxConsecutiveCharacters)
                        {
                            return false;
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(DisallowedWords))
            {
                var words = DisallowedWords.Split(',');
                foreach (var w in words)
                {
                    var dw = w.Trim().ToLower();
                    // Matches are case-insensitive substrings, so "pass" in the list rejects
                    // "MyPass1"; empty entries from stray commas are skipped.
                    if (dw.Length > 0 && pin.ToLower().Contains(dw))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Lists only settings greater than zero, one per &lt;br&gt; line. Because
        /// MaxConsecutiveCharacters defaults to 100, it is listed unless set to zero or below.
        /// </summary>
        public string GetMessageHTML()
        {
            string msg = "PIN must be";
            if (MinimumLength > 0)
                msg += $"<br>Length: {MinimumLength}"; 
            if (RequiredNumbers > 0)
                msg += $"<br>Numbers: {RequiredNumbers}";
            if (RequiredSpecial > 0)
                msg += $"<br>Special characters: {RequiredSpecial}";
            if (RequiredLower > 0)
                msg += $"<br>Lower-case characters: {RequiredLower}";
            if (RequiredUpper > 0)
                msg += $"<br>Upper-case characters: {RequiredUpper}";
            if (MaxConsecutiveCharacters > 0)
                msg += $"<br>Max consecutive characters: {MaxConsecutiveCharacters}";
            if (!string.IsNullOrEmpty(DisallowedWords))
                msg += $"<br>Disallowed Words: {DisallowedWords}";
            return msg;
        }

        /// <summary>
        /// Applies the same rules as GetMessageHTML, but separates lines with newlines and puts
        /// each value in square brackets for plain-text display.
        /// </summary>
        public string GetMessage()
        {
            string msg = "PIN must be at least";
            if (MinimumLength > 0)
                msg += $"\nLength: [{MinimumLength}]";
            if (RequiredNumbers > 0)
                msg += $"\nNumbers: [{RequiredNumbers}]";
            if (RequiredSpecial > 0)
                msg += $"\nSpecial characters: [{RequiredSpecial}]";
            if (RequiredLower > 0)
                msg += $"\nLower-case characters: [{RequiredLower}]";
            if (RequiredUpper > 0)
                msg += $"\nUpper-case characters: [{RequiredUpper}]";
            if (MaxConsecutiveCharacters > 0)
                msg += $"\nMax consecutive characters: [{MaxConsecutiveCharacters}]";
            if (!string.IsNullOrEmpty(DisallowedWords))
                msg += $"\nDisallowed Words: [{DisallowedWords}]";
            return msg;
        }
    }
}
