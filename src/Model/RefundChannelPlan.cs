/*
 * Models the data for planning a refund across payment channels. RefundChannelPlan gathers
 * editable rows, restrictions and already-paid channels alongside the net amount, decimals, change
 * and provider flags. RefundChannelRow is the bindable piece: Prism's BindableBase raises change
 * notifications for its backed properties, and some setters raise extra notifications so computed
 * properties such as CanEdit, IsReadOnly and ShowVoidOption refresh in the view. RefundTotals and
 * RefundKbankStatus are small result holders, and RefundKbankStatus derives whether a void is
 * allowed.
 */
using Prism.Mvvm;
using System.Collections.Generic;
using System.Windows;

namespace solbeto.Model
{
    public class RefundChannelPlan
    {
        /// <summary>
        /// The three lists are created with the plan and have no setters, so callers fill them in
        /// place and never see null.
        /// </summary>
        public List<RefundChannelRow> Rows { get; } = new List<RefundChannelRow>();
        public List<RefundRestriction> Restrictions { get; } = new List<RefundRestriction>();
        public List<RefundPaidChannel> PaidChannels { get; } = new List<RefundPaidChannel>();
        public decimal NetAmount { get; set; }
        public int Decimals { get; set; }
        public double Change { get; set; }
        public bool HasKbank { get; set; }
        public bool HasBeam { get; set; }
        public bool HasBeamBolt { get; set; }
    }

    public class RefundPaidChannel
    {
        public string Title { get; set; }
        public double Price { get; set; }
        public string PriceText { get; set; }
    }

    public class RefundRestriction
    {
        public string Title { get; set; }
        public List<string> Messages { get; set; }
    }

    public class RefundTotals
    {
        public decimal Total { get; set; }
        public decimal Remaining { get; set; }
        public bool IsComplete { get; set; }
    }

    public class RefundKbankStatus
    {
        public bool HasReference { get; set; }
        public bool IsOtherBank { get; set; }
        public bool IsSettled { get; set; }

        /// <summary>
        /// A void is allowed only when all three checks hold, for example a payment that has a
        /// reference, is not from another bank and is not settled; any settled or other-bank
        /// payment gives false.
        /// </summary>
        public bool IsVoidAllowed
        {
            get { return HasReference && !IsOtherBank && !IsSettled; }
        }
    }

    public class RefundChannelRow : BindableBase
    {
        private bool _isBeamQrRefunded;
        private double _price;
        private string _priceText;
        private bool _isPriceInvalid;
        private bool _voidOnTerminal;
        private bool _isVoided;
        private bool _isFrozen;

        /// <summary>
        /// These plain auto-properties raise no change notification, so a binding that reads them,
        /// or a computed property built on them, does not refresh when they change after display.
        /// </summary>
        public int PayType { get; set; }
        public string Title { get; set; }
        public bool IsLocked { get; set; }
        public SegmentDetail Segment { get; set; }
        public double SourcePrice { get; set; }
        public bool CanVoidOnTerminal { get; set; }
        public bool IsBeamQrRefund { get; set; }

        public List<RefundRowDetail> Details { get; } = new List<RefundRowDetail>();

        public bool IsBeamQrRefunded
        {
            get { return _isBeamQrRefunded; }
            set { SetProperty(ref _isBeamQrRefunded, value); }
        }

        public bool HasDetails
        {
            get { return Details.Count > 0; }
        }

        public double Price
        {
            get { return _price; }
            set { SetProperty(ref _price, value); }
        }

        public string PriceText
        {
            get { return _priceText; }
            set { SetProperty(ref _priceText, value); }
        }

        public bool IsPriceInvalid
        {
            get { return _isPriceInvalid; }
            set { SetProperty(ref _isPriceInvalid, value); }
        }

        public bool VoidOnTerminal
        {
            get { return _voidOnTerminal; }
            set { SetProperty(ref _voidOnTerminal, value); }
        }

        public bool IsVoided
        {
            get { return _isVoided; }
            set
            {
                // SetProperty returns true only when the value actually changed, so
                // ShowVoidOption, which reads IsVoided, is re-announced just then.
                if (SetProperty(ref _isVoided, value))
                {
                    RaisePropertyChanged("ShowVoidOption");
                }
            }
        }

        public bool IsFrozen
        {
            get { return _isFrozen; }
            set
            {
                // Returns early when the value is unchanged; otherwise CanEdit and IsReadOnly,
                // which both derive from IsFrozen, are re-announced.
                if (!SetProperty(ref _isFrozen, value))
                {
                    return;
                }

                RaisePropertyChanged("CanEdit");
                RaisePropertyChanged("IsReadOnly");
            }
        }

        /// <summary>
        /// Example: IsLocked false and IsFrozen true give CanEdit false and IsReadOnly true; a
        /// later change to IsLocked notifies nothing.
        /// </summary>
        public bool CanEdit
        {
            get { return !IsLocked && !IsFrozen; }
        }

        public bool IsReadOnly
        {
            get { return !CanEdit; }
        }

        public bool ShowVoidOption
        {
            get { return CanVoidOnTerminal && !IsVoided; }
        }
    }

    public class RefundRowDetail
    {
        public string Label { get; set; }
        public string Value { get; set; }
    }
}
