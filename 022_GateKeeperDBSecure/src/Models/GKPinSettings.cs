/*
 * Holds the PIN policy and applies it. GeneratePIN builds a random PIN that meets the required
 * counts. ValidatePIN checks a candidate against the length, character-class, run-length and
 * disallowed-word rules. GetMessage and GetMessageHTML describe the active rules as text. All
 * randomness comes from NextRandom, which draws from a cryptographic generator.
 */
using LiteDB;
using System;
using System.Linq;
using System.Security.Cryptography;

namespace GateKeeper.DBSecure.Models
{
    public class GKPinSettings : IGKEntity
    {
        [BsonId]
        public Guid ID { get; set; } = Guid.NewGuid();

        /// <summary>
        /// The defaults ask for length 4 and no class counts. A run limit of 100 only affects PINs
        /// longer than 100 characters.
        /// </summary>
        public int MinimumLength { get; set; } = 4;
        public double ResetRequiredDays { get; set; }

        public int RequiredNumbers { get; set; }

        public int RequiredSpecial { get; set; }

        public int RequiredLower { get; set; }

        public int RequiredUpper { get; set; }

        public int PinHistory { get; set; }

        public int MaxConsecutiveCharacters { get; set; } = 100;

        /// <summary>
        /// Comma-separated word list; ValidatePIN ignores entries that are blank after trimming.
        /// </summary>
        public string DisallowedWords { get; set; } = "";

        public bool UniquePinsOnly { get; set; }

        private static int NextRandom(int maxExclusive)
        {
            byte[] buffer = new byte[4];
            uint range = (uint)maxExclusive;
            // Rejection sampling makes every result in 0..maxExclusive-1 equally likely: limit is
            // the largest multiple of range that is not above uint.MaxValue, and draws at or above
            // it are redrawn. For example, with range 10, uint.MaxValue % 10 is 5, so limit is
            // 4294967290 and the values 0 to 4294967289 spread evenly over 0..9.
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            uint value;

            // A new generator is created and disposed on every call.
            using (var rng = new RNGCryptoServiceProvider())
            {
                do
                {
                    rng.GetBytes(buffer);
                    value = BitConverter.ToUInt32(buffer, 0);
                }
                while (value >= limit);
            }

            return (int)(value % range);
        }

        public string GeneratePIN()
        {
            string lower = "abcdefghijklmnopqrstuvwxyz";
            string upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            string special = "@#$&*";
            string pin = "";

            // Each class is filled in turn, so before the final reorder the PIN is grouped as
            // digits, then lower-case, then upper-case, then special characters.
            for (int i = 0; i < RequiredNumbers; i++)
                pin += NextRandom(10).ToString();

            for (int i = 0; i < RequiredLower; i++)
                pin += lower[NextRandom(lower.Length)].ToString();

            for (int i = 0; i < RequiredUpper; i++)
                pin += upper[NextRandom(upper.Length)].ToString();

            for (int i = 0; i < RequiredSpecial; i++)
                pin += special[NextRandom(special.Length)].ToString();

            // Padding uses digits only, and the result is longer than MinimumLength when the
            // required counts add up to more. For example, RequiredNumbers 1, RequiredUpper 1 and
            // MinimumLength 4 give one digit, one capital and two padding digits.
            while (pin.Length < MinimumLength)
                pin += NextRandom(10).ToString();

            // OrderBy on a random bool is a stable sort with two keys. Characters that draw false
            // move ahead of those that draw true, and each group keeps its original order.
            return (new string(pin.ToCharArray().OrderBy(s => NextRandom(2) == 0).ToArray()));
        }

        public bool ValidatePIN(string pin)
        {
            if (string.IsNullOrEmpty(pin))
                return false;

            if (pin.Length < MinimumLength)
                return  false;

            int numbers = 0;
            int special = 0;
            int lower = 0;
            int upper = 0;

            for (int i = 0; i < pin.Length; i++)
            {
                // Only ASCII a-z, A-Z and 0-9 count as letters and digits; every other character,
                // including spaces and non-ASCII letters, counts as special.
                if (pin[i] >= 'a' && pin[i] <= 'z')
                    lower++;
                else if (pin[i] >= 'A' && pin[i] <= 'Z')
                    upper++;
                else if (pin[i] >= '0' && pin[i] <= '9')
                    numbers++;
                else
                    special++;
            }

            if (numbers < RequiredNumbers)
                return false;

            if (special < RequiredSpecial)
                return  false;

            if (lower < RequiredLower)
                return  false;

            if (upper < RequiredUpper)
                return  false;

            // The run check is skipped entirely when MaxConsecutiveCharacters is below 2.
            if (MaxConsecutiveCharacters >= 2)
            {
                // Three passes look for runs in which each character differs from the previous one
                // by -1 (4321), by 0 (1111) or by +1 (abcd), and con holds the current run length.
                // For example, with a limit of 3, the PIN 1234 reaches con 4 on the +1 pass and is
                // rejected.
                for (int diff = -1; diff <= 1; diff++)
                {
                    int con = 1;

                    for (int i = 1; i < pin.Length; i++)
                    {
                        if (pin[i] == pin[i-1] + diff)
                            con++;
                        else
                            con = 1;

                        if(con > MaxConsecutiveCharacters)
                            return  false;
                    }
                }
            }

            if (!string.IsNullOrEmpty(DisallowedWords))
            {
                var disallowed = DisallowedWords.Split(',');

                foreach (string word in disallowed)
                {
                    // Matching is a case-insensitive substring test, because the word and the PIN
                    // are both lower-cased. For example, the list entry " Pass" blocks PASSWORD1.
                    var cleanWord = word.Trim().ToLower();

                    if (cleanWord.Length > 0 && pin.ToLower().Contains(cleanWord))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Lists only rules whose value is above zero, plus any disallowed words, with each rule on
        /// its own line separated by &lt;br&gt;.
        /// </summary>
        public string GetMessageHTML()
        {
            string message = "PIN must be";

            if (MinimumLength > 0)
                message += "<br>Length: " + MinimumLength.ToString();

            if (RequiredNumbers > 0)
                message += "<br>Numbers: " + RequiredNumbers.ToString();

            if (RequiredSpecial > 0)
                message += "<br>Special characters: " + RequiredSpecial.ToString();

            if (RequiredLower > 0)
                message += "<br>Lower-case characters: " + RequiredLower.ToString();

            if (RequiredUpper > 0)
                message += "<br>Upper-case characters: " + RequiredUpper.ToString();

            if (MaxConsecutiveCharacters > 0)
                message += "<br>Max consecutive characters: " + MaxConsecutiveCharacters.ToString();

            if (!string.IsNullOrEmpty(DisallowedWords))
                message += "<br>Disallowed Words: " + DisallowedWords;

            return message;
        }

        /// <summary>
        /// The same rules as GetMessageHTML, but with newline separators and each value in square
        /// brackets.
        /// </summary>
        public string GetMessage()
        {
            string message = "PIN must be at least";

            if (MinimumLength > 0)
                message += "\nLength: [" + MinimumLength.ToString() + "]";

            if (RequiredNumbers > 0)
                message += "\nNumbers: [" + RequiredNumbers.ToString() + "]";

            if (RequiredSpecial > 0)
                message += "\nSpecial characters: [" + RequiredSpecial.ToString() + "]";

            if (RequiredLower > 0)
                message += "\nLower-case characters: [" + RequiredLower.ToString() + "]";

            if (RequiredUpper > 0)
                message += "\nUpper-case characters: [" + RequiredUpper.ToString() + "]";

            if (MaxConsecutiveCharacters > 0)
                message += "\nMax consecutive characters: [" + MaxConsecutiveCharacters.ToString() + "]";

            if (!string.IsNullOrEmpty(DisallowedWords))
                message += "\nDisallowed Words: [" + DisallowedWords + "]";

            return message;
        }

    }
}
