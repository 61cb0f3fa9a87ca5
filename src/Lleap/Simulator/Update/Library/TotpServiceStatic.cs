/*
 * Generates and verifies 8-digit SHA-256 time-based one-time codes from a fixed Base32 key, with a
 * five-minute step and one step of tolerance on each side. All methods share one static Totp
 * instance. SetTimeCorrection swaps that instance for one adjusted to a given server time, and
 * every later call uses the adjusted clock.
 */
using System;
using OtpNet;

namespace Lleap.Simulator.Update.Library
{
    public static class TotpServiceStatic
    {
        private const string SECRET_KEY = "REPLACEWITHYOURBASE32SECRETKEY";
        /// <summary>
        /// NUMBER_OF_STEPS_VALIDATION_MARGIN is a const, so its value is already fixed when this
        /// field initializes, even though it appears later. With a margin of 1 and 300-second
        /// steps, a code made 4 minutes into a step still validates up to 10 minutes from that
        /// step's start, but not after.
        /// </summary>
        private static readonly VerificationWindow _verificationWindow = new VerificationWindow(previous: NUMBER_OF_STEPS_VALIDATION_MARGIN, future: NUMBER_OF_STEPS_VALIDATION_MARGIN);
        private const int STEPS_VALID_FOR_SECONDS = 5 * 60; // five minutes
        private const int NUMBER_OF_STEPS_VALIDATION_MARGIN = 1; // consider the time window from the following time slot and from the previous one

        private static Totp _totp = new Totp(secretKey: Base32Encoding.ToBytes(SECRET_KEY), step: STEPS_VALID_FOR_SECONDS, mode: OtpHashMode.Sha256, totpSize: 8);

        public static string GenerateTOTP() => _totp.ComputeTotp();
        public static string GenerateTOTP(DateTime timestamp) => _totp.ComputeTotp(timestamp: timestamp);
        /// <summary>
        /// The matched step is discarded, so repeated use of the same code within its window is not
        /// detected here.
        /// </summary>
        public static bool ValidateTOTP(string incomingCode) => _totp.VerifyTotp(totp: incomingCode, timeStepMatched: out _, window: _verificationWindow);
        public static bool ValidateTOTP(string incomingCode, DateTime timestamp) => _totp.VerifyTotp(timestamp: timestamp, totp: incomingCode, timeStepMatched: out _, window: _verificationWindow);

        /// <summary>
        /// OtpNet's TimeCorrection stores the difference between serverUtcNow and the local UTC
        /// clock at the moment of the call. The rebuilt instance keeps the same key, step, mode and
        /// size.
        /// </summary>
        public static void SetTimeCorrection(DateTime serverUtcNow)
        {
            _totp = new Totp(secretKey: Base32Encoding.ToBytes(SECRET_KEY), step: STEPS_VALID_FOR_SECONDS, mode: OtpHashMode.Sha256, totpSize: 8, timeCorrection: new TimeCorrection(serverUtcNow));
        }
    }
}
