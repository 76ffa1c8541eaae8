/*
 * A catalog entry for a shop: descriptive fields are fixed at creation, while price texts,
 * ownership and availability can change later and raise change notifications so that bound views
 * refresh.
 */
using System.ComponentModel;
namespace VMGuardLauncher;
public sealed class ShopItem:INotifyPropertyChanged
{
    public string Sku{get;init;}="";
    public string Name{get;init;}="";
    public string Description{get;init;}="";
    public string Category{get;init;}="";
    public string Badge{get;init;}="";
    public string Compatibility{get;init;}="";
    public string ImageUri{get;init;}="";
    /// <summary>
    /// The price shows a placeholder until a real value is assigned.
    /// </summary>
    private string _priceText="Consultando...";
    public string PriceText
    {
        get=>_priceText;
        set
        {
            _priceText=value;
            Notify(nameof(PriceText));
        }
    }
    private string _regularPriceText="";
    public string RegularPriceText
    {
        get=>_regularPriceText;
        set
        {
            _regularPriceText=value;
            Notify(nameof(RegularPriceText));
        }
    }
    private bool _owned;
    public bool Owned
    {
        get=>_owned;
        set
        {
            _owned=value;
            // CanBuy and ButtonLabel have no setters and are computed from Owned, so their
            // notifications must be raised here.
            Notify(nameof(Owned));
            Notify(nameof(CanBuy));
            Notify(nameof(ButtonLabel));
        }
    }
    public bool Available
    {
        get=>_available;
        set
        {
            // As with Owned, the derived CanBuy and ButtonLabel are notified too.
            _available=value;
            Notify(nameof(Available));
            Notify(nameof(CanBuy));
            Notify(nameof(ButtonLabel));
        }
    }
    private bool _available;
    public bool CanBuy=>Available && !Owned;
    /// <summary>
    /// Owned is checked first, so an owned item that is also available shows the owned label and
    /// CanBuy is false.
    /// </summary>
    public string ButtonLabel=>Owned?"JÁ É SEU":Available?"COMPRAR  →":"INDISPONÍVEL";
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Notifications fire on every assignment, even when the value is unchanged.
    /// </summary>
    private void Notify(string name)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
}
