/*
 * Holds one signed-in user's tokens, profile, accounts and last envelope. Only LastEnvelope has
 * logic: its setter raises LastEnvelopeChanged.
 */
using System;
using System.Collections.Generic;
using System.Security;
using DocuSign.PrintDriverApplication.ViewModel;

namespace DocuSign.PrintDriverApplication.Model
{
    /// <summary>
    /// The signed-in user: tokens, profile, accounts and the envelope last printed to.
    /// </summary>
    public class UserInfo
    {
        private EnvelopeViewModel _lastEnvelope;

        /// <summary>
        /// Raised whenever LastEnvelope is set.
        /// </summary>
        public event Action LastEnvelopeChanged;

        /// <summary>
        /// The tokens are SecureStrings. ConvertToString turns them back into plain text.
        /// </summary>
        public SecureString AccessToken { get; set; }
        public SecureString RefreshToken { get; set; }
        public TimeSpan TokenExpiresIn { get; set; }
        public string UserName { get; set; }
        public string UserId { get; set; }
        public string UserEmail { get; set; }
        public List<Account> Accounts { get; set; }
        public Account CurrentAccount { get; set; }
        public DateTime LastEnvelopeDateTime { get; set; }

        public EnvelopeViewModel LastEnvelope
        {
            get
            {
                return _lastEnvelope;
            }
            set
            {
                _lastEnvelope = value;
                // Raised after the field is stored, so handlers read the new value. It fires on
                // every set, including null or an unchanged value. LastEnvelopeDateTime is not
                // updated here.
                LastEnvelopeChanged?.Invoke();
            }
        }
    }
}
