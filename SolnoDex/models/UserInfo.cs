using System.Collections.ObjectModel;

namespace SolnoDex.models
{
    /// <summary>
    /// The platform user, as its token describes it, and the trade slots.
    /// </summary>
    internal class UserInfo
    {
        internal static UserInfo User = new UserInfo();

        public string NickName { get; set; }
        /// <summary>
        /// Unix seconds: when the token expires.
        /// </summary>
        public long Exp { get; set; }
        public UserService Service { get; set; } = new UserService();
        public ObservableCollection<Subscription> Subscriptions { get; } = new ObservableCollection<Subscription>();

        internal void CopyPropertyValues(UserInfo pOther)
        {
            foreach (var property in typeof(UserInfo).GetProperties())
                if (property.CanWrite)
                    property.SetValue(this, property.GetValue(pOther));
        }
    }

    internal class UserService
    {
        public bool trade_bot { get; set; }
        public string type { get; set; }
    }
}
