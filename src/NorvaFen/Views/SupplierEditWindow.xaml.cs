/*
 * Edits a new or existing supplier. The constructor copies its fields into the boxes. Save copies
 * them back, saves through the repository with the user's id and closes with a true dialog result,
 * or shows the exception message and stays open.
 */
using System;
using System.Windows;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views;

public partial class SupplierEditWindow : Window
{
    public Supplier Supplier { get; private set; }
    private readonly SupplierRepository _repo = new();
    private readonly User _user;

    public SupplierEditWindow(User user, Supplier? supplier = null)
    {
        _user = user;
        // The permission check runs before any control is created.
        PermissionService.Demand(_user, "suppliers.manage", "керування постачальниками");
        Supplier = supplier ?? new Supplier();
        InitializeComponent();
        NameBox.Text = Supplier.Name;
        PhoneBox.Text = Supplier.Phone;
        EmailBox.Text = Supplier.Email;
        AddressBox.Text = Supplier.Address;
        TaxIdBox.Text = Supplier.TaxId;
        CommentBox.Text = Supplier.Comment;
        ActiveCheckBox.IsChecked = Supplier.IsActive;
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    private void SaveButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The Supplier object is changed before the save is attempted, so after a failed save
            // it still holds the edited values.
            Supplier.Name = NameBox.Text;
            Supplier.Phone = PhoneBox.Text;
            Supplier.Email = EmailBox.Text;
            Supplier.Address = AddressBox.Text;
            Supplier.TaxId = TaxIdBox.Text;
            Supplier.Comment = CommentBox.Text;
            // An unset (null) checkbox counts as inactive.
            Supplier.IsActive = ActiveCheckBox.IsChecked == true;
            _repo.Save(Supplier, _user.Id);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }
}
