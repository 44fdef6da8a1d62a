/*
 * Runs a modal dialog that collects a row range, an amount to take and a growing list of column
 * filter rows, then asks SelectFromDatabase for matching addresses to sort. The constructor wires
 * the commands and fills the pick lists and range defaults from ManageDatabase before the view
 * binds to them. AddMoreRow appends blank SearchModel rows to GenericSearches, and OnSelect passes
 * all of them to the query. The window closes with DialogResult true only once the query returns
 * at least one row, so a caller seeing true finds a non-empty SelectedEmails; Cancel closes it
 * with false.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Email_Manager_Pro.Models.ExporterModels;
using Email_Manager_Pro.Services.DatabaseFunctions;

namespace Email_Manager_Pro.ViewModels.Dialogs
{
    public partial class SorterDatabaseSelectorViewModel : ObservableObject
    {
        /// <summary>
        /// The hosting dialog; setting its DialogResult and closing it is the only way this view
        /// model hands a result back.
        /// </summary>
        private readonly Window window;
        [ObservableProperty] private int amountToSelect;
        [ObservableProperty] private ObservableCollection<SearchModel> genericSearches = [];
        [ObservableProperty] private int selectFromText;
        [ObservableProperty] private bool selectSortedEmail;
        [ObservableProperty] private int selectToText;

        /// <summary>
        /// Starts as an empty table before any selection; only OnSelect replaces it, with whatever
        /// the sorter query returns.
        /// </summary>
        public DataTable SelectedEmails { get; private set; } = new();

        public SorterDatabaseSelectorViewModel(Window window)
        {
            SelectCommand = new RelayCommand(OnSelect);
            CancelCommand = new RelayCommand(OnCancel);
            AddMoreRowCommand = new RelayCommand(AddMoreRow);
            this.window = window;
            // Called last, after the commands exist, and it queries the database synchronously, so
            // building the dialog waits for the schema and row count.
            LoadInitialContent();
        }

        public ICommand SelectCommand { get; }
        public ICommand CancelCommand { get; }

        public IRelayCommand AddMoreRowCommand { get; }

        public List<string> ActionTypes { get; private set; }
        public List<string> ColumnNames { get; private set; }
        public List<string> DoOrDoNots { get; private set; }

        /// <summary>
        /// Defaults cover the whole table: with 500 stored rows, From becomes 1 while To and Amount
        /// both become 500. GenericSearches is reassigned through the generated property, so the
        /// view is notified of the new collection.
        /// </summary>
        private void LoadInitialContent()
        {
            // Add a new instance of SearchModel to the GenericSearches collection
            GenericSearches =
            [
                new SearchModel()
            ];

            // Retrieve the schema of the database table and store it in the ColumnNames list
            ColumnNames = ManageDatabase.GetTableSchemaToList(true);

            // Initialize the ActionTypes list with predefined values
            ActionTypes =
            [
                "Start With",
                "End With",
                "Contain"
            ];

            // Initialize the DoOrDoNot list with predefined values
            DoOrDoNots =
            [
                "Do",
                "Do not"
            ];

            // Set the initial value for the starting point in the database table
            SelectFromText = 1;

            // Retrieve the total number of rows in the database table and set it as the initial value for the ending point
            SelectToText = ManageDatabase.GetRowCountOfTable();

            // Set the initial value for the number of emails to select to the total number of rows in the database table
            AmountToSelect = ManageDatabase.GetRowCountOfTable();
        }

        public void AddMoreRow()
        {
            GenericSearches.Add(new SearchModel());
        }

        private void OnSelect()
        {
            // Any bound of zero or below shows a warning and returns, leaving the dialog open for
            // correction.
            if (SelectFromText <= 0 || SelectToText <= 0)
            {
                MessageBox.Show("Please enter both 'From' and 'To' fields.", "Validation Error", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (AmountToSelect <= 0)
            {
                MessageBox.Show("Please enter a valid amount to select.", "Validation Error", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Every filter row goes to the query, including blank rows the user added but never
            // filled, together with the range, the amount and the sorted-only flag.
            var selectFromDatabase = new SelectFromDatabase(AmountToSelect, SelectFromText, SelectToText);
            SelectedEmails = selectFromDatabase.SelectDataSorter(GenericSearches, SelectSortedEmail);

            // An empty result keeps the dialog open, so the user can widen the range or loosen the
            // filters and try again.
            if (SelectedEmails.Rows.Count == 0)
            {
                MessageBox.Show("No emails found in the specified range.", "Information", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Setting DialogResult before closing makes the ShowDialog call that opened this
            // window return true.
            window.DialogResult = true;
            window.Close();
        }

        private void OnCancel()
        {
            window.DialogResult = false;
            window.Close();
        }
    }
}
