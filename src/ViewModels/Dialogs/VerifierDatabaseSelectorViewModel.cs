/*
 * Runs a modal dialog where the user chooses a row range, an amount and any number of column
 * filter rows, then fetches matching addresses through SelectFromDatabase for verification. The
 * constructor creates the commands and loads the column names, filter choices and range defaults
 * from ManageDatabase. Each AddMoreRow call adds a blank SearchModel to GenericSearches, and every
 * row goes to the query. OnSelect stores the result in SelectedEmails and closes the window with
 * DialogResult true only if at least one row came back; Cancel closes it with false, and
 * SelectedEmails keeps its earlier value.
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
    public partial class VerifierDatabaseSelectorViewModel : ObservableObject
    {
        /// <summary>
        /// The dialog this view model closes; DialogResult on it is how the caller learns whether a
        /// selection was made.
        /// </summary>
        private readonly Window window;
        [ObservableProperty] private int amountToSelect;
        [ObservableProperty] private ObservableCollection<SearchModel> genericSearches = [];
        [ObservableProperty] private int selectFromText;
        [ObservableProperty] private int selectToText;
        [ObservableProperty] private bool selectVerifiedEmail;

        /// <summary>
        /// Empty until a selection runs; OnSelect overwrites it on every attempt, even when the
        /// result turns out empty.
        /// </summary>
        public DataTable SelectedEmails { get; private set; } = new();

        public VerifierDatabaseSelectorViewModel(Window window)
        {
            SelectCommand = new RelayCommand(OnSelect);
            CancelCommand = new RelayCommand(OnCancel);
            AddMoreRowCommand = new RelayCommand(AddMoreRow);
            this.window = window;
            // Runs after the commands are assigned and reads the schema and row count
            // synchronously while the dialog is being built.
            LoadInitialContent();
        }

        public ICommand SelectCommand { get; }

        public ICommand CancelCommand { get; }

        public IRelayCommand AddMoreRowCommand { get; }

        public List<string> ActionTypes { get; private set; }
        public List<string> ColumnNames { get; private set; }
        public List<string> DoOrDoNots { get; private set; }

        /// <summary>
        /// The defaults select the whole table: with 1,200 rows stored, From is 1 while To and
        /// Amount are both 1,200. Reassigning GenericSearches through the generated property raises
        /// change notification for the view.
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
            // Validate input
            if (SelectFromText <= 0 || SelectToText <= 0)
            {
                // A zero or negative From or To stops here with a warning, and the dialog stays
                // open.
                MessageBox.Show("Please enter both 'From' and 'To' fields.", "Validation Error", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (AmountToSelect <= 0)
            {
                // Same handling for the amount: no query is run until it is positive.
                MessageBox.Show("Please enter a valid amount to select.", "Validation Error", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The range and amount go into the query object, and the verified-only flag and every
            // filter row, blank ones included, go to SelectDataVerifier.
            var selectFromDatabase = new SelectFromDatabase(AmountToSelect, SelectFromText, SelectToText);
            SelectedEmails = selectFromDatabase.SelectDataVerifier(GenericSearches, SelectVerifiedEmail);

            // Check if any data was selected
            if (SelectedEmails.Rows.Count == 0)
            {
                // No rows means nothing to hand back, so the dialog stays open for another
                // attempt.
                MessageBox.Show("No emails found in the specified range.", "Information", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // DialogResult must be set before Close so the ShowDialog call returns true to the
            // caller.
            window.DialogResult = true;
            window.Close();
        }

        private void OnCancel()
        {
            // Closing with false tells the caller to ignore SelectedEmails.
            window.DialogResult = false;
            window.Close();
        }
    }
}
