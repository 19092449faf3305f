using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Serilog;
using System.Windows.Media.Animation;

namespace solbeto.ViewModels
{
    public partial class DashboardViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
    }
}
