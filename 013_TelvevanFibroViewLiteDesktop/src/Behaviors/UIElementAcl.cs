/*
 * Shows, hides, enables or disables WPF elements according to an ACL entry, a role and a license
 * model attached to each element. Setting the Acl, Role or LicenseModelEnum property adds the
 * element to a static list. InitializeAcl must be called first: it stores the ACL, user and
 * service managers and subscribes to their change events. Each ACL change or user status change
 * then re-evaluates every listed element on that element's dispatcher. An element is granted only
 * when all three checks pass, and its Usage flags decide whether the result sets Visibility,
 * IsEnabled, or both.
 */
using System.Threading.Tasks;
using System.Windows;
using Telvevan.Core;
using Telvevan.Core.Acl;
using Telvevan.FibroViewLite.Client;
using System.Collections.Generic;
using System.Linq;

namespace Telvevan.FibroViewLite.Desktop.Behaviors
{
    public class UIElementAcl
    {
        /// <summary>
        /// Static list of every element that has had Acl, Role or LicenseModelEnum set. Contains
        /// keeps out duplicates, and the shown code only adds to this list. Elements are not
        /// evaluated when they are added, only on the next RefreshAcl.
        /// </summary>
        private static IList<UIElement> _managedUiElements = new List<UIElement>();

        public static readonly DependencyProperty AclProperty =
        DependencyProperty.RegisterAttached("Acl", typeof(AclEnum), typeof(UIElement), new PropertyMetadata(AclEnum.Unknown, OnAclChanged));

        /// <summary>
        /// The default applies both Visibility and Enability. This property has no change callback,
        /// so setting only Usage does not add an element to the list.
        /// </summary>
        public static readonly DependencyProperty UsageProperty =
        DependencyProperty.RegisterAttached("Usage", typeof(AclUsage), typeof(UIElement), new PropertyMetadata(AclUsage.Enability | AclUsage.Visibility));

        public static readonly DependencyProperty RoleProperty =
        DependencyProperty.Register("Role", typeof(RoleEnum), typeof(UIElement), new PropertyMetadata(RoleEnum.None, OnRoleChanged));

        public static readonly DependencyProperty LicenseModelEnumProperty =
        DependencyProperty.RegisterAttached("LicenseModelEnum", typeof(LicenseModeEnum), typeof(UIElement), new PropertyMetadata(OnLicenseModelChanged));

        public static LicenseModeEnum GetLicenseModelEnum(DependencyObject obj)
        {
            return (LicenseModeEnum)obj.GetValue(LicenseModelEnumProperty);
        }

        public static void SetLicenseModelEnum(DependencyObject obj, LicenseModeEnum value)
        {
            obj.SetValue(LicenseModelEnumProperty, value);
        }

        private static void OnLicenseModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement)
            {
                var uiElement = d as UIElement;
                if (uiElement != null && !_managedUiElements.Contains(uiElement))
                {
                    _managedUiElements.Add(uiElement);
                }
            }
        }

        private static IAclManager _aclManager;
        private static IUserManager _userManager;
        private static IServiceManager _serviceManager;
        public static void InitializeAcl(IAclManager aclManager, IUserManager userManager, IServiceManager serviceManager)
        {
            // Each manager is checked for null before its event is subscribed. Calling this more
            // than once adds another handler each time, so every change would refresh the elements
            // again.
            _aclManager = aclManager ?? throw new System.ArgumentNullException(nameof(aclManager));
            _aclManager.AclChanged += AclManager_AclChanged;
            _userManager = userManager ?? throw new System.ArgumentNullException(nameof(userManager));
            _userManager.StatusChagned += UserManager_StatusChagned;
            _serviceManager = serviceManager ?? throw new System.ArgumentNullException(nameof(serviceManager));
        }

        public static AclEnum GetAcl(DependencyObject obj)
        {
            return (AclEnum)obj.GetValue(AclProperty);
        }

        public static void SetAcl(DependencyObject obj, AclEnum value)
        {
            obj.SetValue(AclProperty, value);
        }

        public static AclUsage GetUsage(DependencyObject obj)
        {
            return (AclUsage)obj.GetValue(UsageProperty);
        }

        public static void SetUsage(DependencyObject obj, AclUsage value)
        {
            obj.SetValue(UsageProperty, value);
        }

        public static RoleEnum GetRole(DependencyObject obj)
        {
            return (RoleEnum)obj.GetValue(RoleProperty);
        }

        public static void SetRole(DependencyObject obj, RoleEnum role)
        {
            obj.SetValue(RoleProperty, role);
        }

        private static void AclManager_AclChanged(object sender, AclChangedEventArgs args)
        {
            RefreshAcl();
        }

        private static void UserManager_StatusChagned(object sender, System.EventArgs e)
        {
            RefreshAcl();
        }

        private static void OnAclChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement)
            {
                var uiElement = d as UIElement;
                if (uiElement != null && !_managedUiElements.Contains(uiElement))
                {
                    _managedUiElements.Add(uiElement);
                }
            }
        }

        private static void OnRoleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement)
            {
                var uiElement = d as UIElement;
                if (uiElement != null && !_managedUiElements.Contains(uiElement))
                {
                    _managedUiElements.Add(uiElement);
                }
            }
        }

        private static void RefreshAcl()
        {
            foreach (var uiElement in _managedUiElements)
            {
                // Invoke runs the read-and-apply step synchronously on the element's UI thread,
                // because attached properties must be read there. ApplyUiElementAcl is async void,
                // so its part after the license query may finish after Invoke returns.
                uiElement.Dispatcher.Invoke(() =>
                {
                    var acl = GetAcl(uiElement);
                    var role = GetRole(uiElement);
                    var aclUsage = GetUsage(uiElement);
                    var licModel = GetLicenseModelEnum(uiElement);
                    ApplyUiElementAcl(uiElement, acl, role, aclUsage, licModel);
                });

            }
        }

        /// <summary>
        /// Combines three checks. The ACL check comes from the ACL manager. The role check passes
        /// when the user's role shares any flag bit with the element's role. The license check
        /// comes from the element's license flags and the license mode reported by the service.
        /// </summary>
        private static async void ApplyUiElementAcl(UIElement uiElement, AclEnum acl, RoleEnum role,
            AclUsage aclUsage, LicenseModeEnum licModel) 
        {
            bool aclGranted = _aclManager.CanAccess(acl);
            var currentUserRole = GetCurrentUserRole();
            bool roleGranted = (currentUserRole & role) != 0;
            // Queries the service once for each element on each refresh. Any exception from this
            // call cannot be caught by a caller, because the method is async void.
            var licenseModeEnum = await GetLicenseModeEnum();
            bool licModelGranted = false;
            // Elements marked with the Default or Trial flag pass the license check unless the
            // mode is Activated.
            if ((licModel & LicenseModeEnum.Default) == LicenseModeEnum.Default ||
                (licModel & LicenseModeEnum.Trial) == LicenseModeEnum.Trial)
            {//默认和试用模式则按产品型号显示
                licModelGranted = true;
            }
            // In Activated mode, the earlier result is replaced by whether the element's flags
            // share a bit with Activated. So a Default-only element passes only if Default and
            // Activated have a bit in common.
            if (licenseModeEnum == LicenseModeEnum.Activated)
            {//授权模式激活
                licModelGranted = (licenseModeEnum & licModel) != 0;
            }
            bool granted = aclGranted && roleGranted && licModelGranted;

            if (aclUsage.HasFlag(AclUsage.Visibility))
            {
                // A denied element is Collapsed rather than Hidden, so it also gives up its space
                // in the layout.
                uiElement.Visibility = granted ? Visibility.Visible : Visibility.Collapsed;
            }
            if (aclUsage.HasFlag(AclUsage.Enability))
            {
                uiElement.IsEnabled = granted;
            }
        }

        private static RoleEnum GetCurrentUserRole()
        {
            var user = _userManager?.CurrentUser;
            if (user != null)
            {
                // Only a LoggedIn user gets a role. Any other status, or no user, gives
                // RoleEnum.None.
                switch (user.Status)
                {
                    case UserStatus.LoggedIn:
                        return RoleCodeToRoleEnum(user.RoleCode);
                }
            }

            return RoleEnum.None;
        }

        private static async Task<LicenseModeEnum> GetLicenseModeEnum()
        {
            var result = await _serviceManager.GetLicenseModeAsync();
            return result;
        }

        private static RoleEnum RoleCodeToRoleEnum(string roleCode) 
        {
            var roles = System.Enum.GetValues(typeof(RoleEnum));
            foreach (RoleEnum item in roles)
            {
                // Matches the role code to an enum member name, ignoring case. For example,
                // "ADMIN" would match a member named "Admin". A code that matches nothing gives
                // RoleEnum.None, and a null code throws.
                if (roleCode.ToLower() == item.ToString().ToLower())
                {
                    return item;
                }
            }

            return RoleEnum.None;
        }

    }

}
