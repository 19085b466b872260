/*
 * Carries a status code plus accumulated text. The text grows line by line through
 * AppendToExtraInfo, and Combine merges two statuses. TorbetorStatusException wraps a status so it
 * can be thrown and its code read back from the catch.
 */
using System;
using Fta.Errors;

namespace Torbetor
{
    public class TorbetorStatus
    {
        public TorbetorStatus(XStatusCode code) : this(code, "")
        {
        }

        public TorbetorStatus(XStatusCode code, string extraInfo)
        {
            InternalCode = code;
            // Null becomes empty, so the Length checks in AppendToExtraInfo and Combine never meet
            // null.
            ExtraInfo = extraInfo ?? "";
        }

        public XStatusCode InternalCode { get; private set; }

        public string ExtraInfo { get; private set; }

        public void AppendToExtraInfo(string text)
        {
            // The first text goes in without a leading newline.
            ExtraInfo = ExtraInfo.Length == 0 ? text : ExtraInfo + Environment.NewLine + text;
        }

        /// <summary>
        /// The first status that is not ok wins; the extra info of both is kept.
        /// </summary>
        public static TorbetorStatus Combine(TorbetorStatus a, TorbetorStatus b)
        {
            // For example, Combine(NoError "a", PartialFailure "b") gives PartialFailure with "a",
            // a newline, then "b".
            var result = new TorbetorStatus(a.InternalCode != XStatusCode.NoError ? a.InternalCode : b.InternalCode, a.ExtraInfo);
            if (b.ExtraInfo.Length > 0)
            {
                result.AppendToExtraInfo(b.ExtraInfo);
            }
            return result;
        }
    }

    public class TorbetorStatusException : Exception
    {
        public TorbetorStatusException(TorbetorStatus status) : base(status.InternalCode + " " + status.ExtraInfo)
        {
            Status = status;
        }

        public TorbetorStatusException(XStatusCode code, string message) : this(new TorbetorStatus(code, message))
        {
        }

        public TorbetorStatus Status { get; private set; }
    }
}
