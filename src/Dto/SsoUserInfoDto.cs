/*
 * Holds what a provider's callback handling yields about the signed-in user and their tokens; the
 * controller then sets OrigineAuthorityUri from the request and passes the object to ISsoUserAuth.
 */
using System;
using System.Collections.Generic;
namespace Jalvoto.Core6.Sso.Dto {
    public class SsoUserInfoDto {
        public ESsoType SsoType {
            get;
            set;
        }

        public string AppTenantId {
            get;
            set;
        } = string.Empty;

        public string Subject {
            get;
            set;
        } = string.Empty;

        public string Email {
            get;
            set;
        } = string.Empty;

        public string Name {
            get;
            set;
        }

        public string GivenName {
            get;
            set;
        }

        public string FamilyName {
            get;
            set;
        }

        public string AccessToken {
            get;
            set;
        }

        public string IdToken {
            get;
            set;
        }

        public string RefreshToken {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so a missing expiry stays null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? TokenExpiresAt {
            get;
            set;
        }

        /// <summary>
        /// The returnUrl given at sign-in, kept with the state; null when none was given.
        /// </summary>
        public string ReturnUrl {
            get;
            set;
        }

        /// <summary>
        /// Starts as an empty dictionary, so entries can be added without a null check.
        /// </summary>
        public Dictionary<string, string> AdditionalClaims {
            get;
            set;
        } = new Dictionary<string, string>();

        /// <summary>
        /// Set by the controller after HandleCallbackAsync returns, so any value a provider puts
        /// here is overwritten.
        /// </summary>
        public Uri OrigineAuthorityUri {
            get;
            set;
        }
    }
}
