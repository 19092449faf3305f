/*
 * Describes a pageable view that raises property-change notifications: page-size choices with the
 * selected size, current page, total, page count, and first, previous, next and last commands.
 */
using Prism.Commands;
using solbeto.Model;
using System.Collections.Generic;
using System.ComponentModel;

namespace solbeto.Interface
{
    public interface IPagination : INotifyPropertyChanged
    {
        List<StringData> LimitPerPageList { get; set; }
        StringData SelectedLimitPerPage { get; set; }
        int CurrentPage { get; set; }
        int Total { get; set; }
        int TotalPages { get; set; }
        DelegateCommand FirstCommand { get; set; }
        DelegateCommand PreviousCommand { get; set; }
        DelegateCommand NextCommand { get; set; }
        DelegateCommand LastCommand { get; set; }
    }
}
