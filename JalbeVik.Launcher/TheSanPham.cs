/*
 * Wraps a Product for binding, passing its name and identifier straight through and announcing
 * every assignment of the picture so bound views redraw.
 */
using System.ComponentModel;
using System.Windows.Media.Imaging;
using JalbeVik.Core.Api;

namespace JalbeVik.Launcher;

public sealed class TheSanPham : INotifyPropertyChanged
{
    private BitmapImage? _anh;

    public required Product SanPham { get; init; }
    public string Ten => SanPham.Name;
    public string ProductId => SanPham.ProductId;

    public BitmapImage? Anh
    {
        get => _anh;
        set
        {
            _anh = value;
            // Raised on every assignment, including null or the same image again.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Anh)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
