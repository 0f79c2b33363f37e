/*
 * Payload type of TokenManager's TokensRefreshed event; NewTokens may be null, so handlers must
 * check it.
 */
using System;

namespace AuthClient.TokenManagement
{
    public class TokensRefreshedEventArgs : EventArgs
    {
        public Models.Auth.AuthTokens? NewTokens { get; set; }
        public DateTime RefreshedAt { get; set; }
    }
}
