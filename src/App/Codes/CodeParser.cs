/*
 * Maps a code string such as "64467-0" to a ResultCode value, or returns null when the string is
 * null or matches none of the listed codes. It first filters by length, then walks ten fixed
 * buckets of exact string comparisons and stops at the first match. It keeps no state between
 * calls, so calls need no particular order.
 */
namespace App.Codes
{
    internal partial class CodeParser
    {
        /// <summary>
        /// The return type is nullable so that "no match" is kept apart from every enum value, and
        /// callers must check HasValue before using the result. Matching uses exact ordinal string
        /// equality with no trimming, so " 10201-0" with a leading space returns null.
        /// </summary>
        public static ResultCode? ParseCode(string code)
        {
            // Null input skips every comparison and falls through to the final return null instead
            // of throwing.
            if (code != null)
            {
                // Only seven-character strings are compared at all, so an eight-character string
                // such as "10201-00" hits no case and returns null without a single comparison.
                switch (code.Length)
                {
                    // The format is not checked beyond its length, so "1234567" still reaches the
                    // buckets and simply fails every comparison in them.
                    case 7:

                        // The buckets do not follow any character of the codes they hold, so
                        // each bucket is searched in turn until a code matches.
                        foreach (char bucket in "1234567890")
                        switch (bucket)
                        {
                            // For example, "10212-7" fails against "10210-1" and "10211-0" and
                            // then matches here, in the first bucket, so the loop ends by
                            // returning ResultCode.Sistol7re.
                            case '1':
                                if (code == "10210-1")
                                    return ResultCode.Sistol5re;
                                if (code == "10211-0")
                                    return ResultCode.Sistol6re;
                                if (code == "10212-7")
                                    return ResultCode.Sistol7re;
                                if (code == "10213-5")
                                    return ResultCode.Sistol8re;
                                // Leaving a bucket without a match goes on to the next one.
                                break;
                            // Each seven-character code string appears in only one bucket, so the
                            // order in which the buckets are visited changes only how many
                            // comparisons run, not which value is returned.
                            case '2':
                                if (code == "10202-8")
                                    return ResultCode.Sistol;
                                if (code == "10208-5")
                                    return ResultCode.Sistol1re;
                                if (code == "10209-3")
                                    return ResultCode.Sistol2re;
                                if (code == "10215-0")
                                    return ResultCode.Sistol10re;
                                if (code == "10216-8")
                                    return ResultCode.Sistol11re;
                                break;
                            case '3':
                                if (code == "10205-1")
                                    return ResultCode.Sistol3re;
                                if (code == "10217-6")
                                    return ResultCode.Sistol12re;
                                if (code == "10526-0")
                                    return ResultCode.SistolGloballa;
                                if (code == "10527-8")
                                    return ResultCode.SistolGlobal2;
                                if (code == "10530-2")
                                    return ResultCode.SistolGlobal3;
                                break;
                            case '4':
                                if (code == "10203-6")
                                    return ResultCode.Sistol1;
                                if (code == "10206-9")
                                    return ResultCode.Sistol4re;
                                if (code == "10521-1")
                                    return ResultCode.SistolGloballa1;
                                if (code == "10529-4")
                                    return ResultCode.SistolGlobal4;
                                // Several different codes give the same value: "10211-0",
                                // "10531-0", "11635-0", "11629-3" and "64103-2" all return
                                // ResultCode.Sistol6re. A ResultCode therefore cannot be turned
                                // back into one code string.
                                if (code == "10531-0")
                                    return ResultCode.Sistol6re;
                                break;
                            case '5':
                                if (code == "10201-0")
                                    return ResultCode.Aministroni;
                                if (code == "10218-4")
                                    return ResultCode.Sistol13re;
                                if (code == "10527-6")
                                    return ResultCode.SistolGlobal6;
                                if (code == "10528-4")
                                    return ResultCode.Sistol14re;
                                // Codes from different numeric ranges can share a bucket.
                                if (code == "64467-0")
                                    return ResultCode.ApplicazioneAglislAdulti;
                                break;
                            case '6':
                                if (code == "10207-7")
                                    return ResultCode.Sistol5;
                                if (code == "10522-9")
                                    return ResultCode.Sistol2;
                                if (code == "10523-7")
                                    return ResultCode.Sistol3;
                                if (code == "11628-5")
                                    return ResultCode.SistolGlobal7;
                                if (code == "64093-5")
                                    return ResultCode.ApplicazioneAglislGenerale;
                                break;
                            case '7':
                                if (code == "10200-2")
                                    return ResultCode.SistolGlobal5;
                                if (code == "10204-4")
                                    return ResultCode.SistolGlobal8;
                                if (code == "10524-5")
                                    return ResultCode.Sistol4;
                                if (code == "10525-2")
                                    return ResultCode.ApplicazioneAglislNeonati;
                                if (code == "44741-8")
                                    return ResultCode.Sistol9;
                                break;
                            case '8':
                                if (code == "10219-2")
                                    return ResultCode.Sistol15re;
                                if (code == "11635-0")
                                    return ResultCode.Sistol6re;
                                if (code == "44736-8")
                                    return ResultCode.Sistol17re;
                                if (code == "44737-6")
                                    return ResultCode.Sistol18re;
                                if (code == "44739-2")
                                    return ResultCode.Sistol7;
                                break;
                            case '9':
                                if (code == "10220-0")
                                    return ResultCode.Sistol16re;
                                if (code == "11629-3")
                                    return ResultCode.Sistol6re;
                                if (code == "44738-4")
                                    return ResultCode.Sistol6;
                                if (code == "44740-0")
                                    return ResultCode.Sistol8;
                                break;
                            // This bucket is visited last, so a code that matches here, such as
                            // "64103-2", first runs through every comparison in the nine earlier
                            // buckets.
                            case '0':
                                if (code == "10214-3")
                                    return ResultCode.Sistol9re;
                                if (code == "64103-2")
                                    return ResultCode.Sistol6re;
                                if (code == "")
                                    return ResultCode.Sistol19re;
                                if (code == "")
                                    return ResultCode.Sistol20re;
                                break;
                        }
                        // This line is reached only when all ten buckets fail, because any match
                        // returns from inside the loop. For example, "12345-6" fails everywhere,
                        // and this break leaves the length switch for the final return.
                        break;
                }
            }
            // Null input, a wrong length and an unmatched seven-character string all end here with
            // the same null result.
            return null;
        }

    }
}
