/*
 * A plain object, not stored in Realm, that pairs an access token and a refresh token, each with a
 * numeric expiry value.
 */
using System;

namespace solbeto.Model
{
    public class RefreshTokenData
    {
        public String token { get; set; }
        public long token_expired_at { get; set; }
        public String refresh_token { get; set; }
        public long refresh_token_expired_at { get; set; }
    }
}
