/*
 * Payload type of TokenManager's TokenRefreshFailed event, holding the failure's exception, retry
 * count and time.
 */
using System;

namespace AuthClient.TokenManagement
{
    public class TokenRefreshFailedEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
        public int RetryCount { get; set; }
        public DateTime FailedAt { get; set; }
    }
}
