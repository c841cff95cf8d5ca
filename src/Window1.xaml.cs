/*
 * Loads a CSV file into a DataTable through the Jet OLE DB text driver, fills four list boxes with
 * the distinct values of its pays, dep, region and activite columns, then counts the rows that
 * match the filters chosen in the window. openCsvFile must succeed once before refresh_Click does
 * anything, since it returns at once while tableCompteur is null. The nom, tel and fax combo boxes
 * filter on whether that column equals "0", while the pays, departement, region and activite combo
 * boxes enable their list box only at index 1, and each enabled list box restricts the count to
 * its selected values. labelCount shows the total after loading and the filtered count after
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Compteur
{
    public partial class Window1 : Window
    {
        /// <summary>
        /// Last table read without error; stays null until the first successful load, and a failed
        /// load leaves the previous one in place.
        /// </summary>
        DataTable tableCompteur;

        public Window1()
        {
           
            InitializeComponent(); 
            // The relative name resolves against the current directory; openCsvFile writes every
            // caught exception here through Debug.WriteLine.
            System.Diagnostics.TextWriterTraceListener traceListener = new System.Diagnostics.TextWriterTraceListener("error.txt");
            traceListener.TraceOutputOptions = System.Diagnostics.TraceOptions.Callstack | System.Diagnostics.TraceOptions.DateTime |System.Diagnostics.TraceOptions.LogicalOperationStack;
            System.Diagnostics.Debug.Listeners.Add(traceListener);
            // Without AutoFlush, trace text could stay buffered and never reach error.txt if the
            // process ends without a flush.
            System.Diagnostics.Debug.AutoFlush = true;
        }

        private void openCsvFile(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
                openFileDialog.Filter = "Fichiers csv (*.csv) | *.csv";
                
                if (openFileDialog.ShowDialog() == true)
                {
                    // The text driver treats the folder as the database and each file in it as a
                    // table, so only the directory goes in Data Source; HDR=Yes reads the first
                    // line as column names. For dossier\clients.csv, Data Source is dossier and
                    // the table is [clients.csv].
                    string conString = string.Format("Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};Extended Properties=\"Text;HDR=Yes;FMT=Delimited\"", System.IO.Path.GetDirectoryName(openFileDialog.FileName));
                    // Doubling ']' keeps the name valid inside the bracketed identifier: a]b.csv
                    // becomes [a]]b.csv].
                    string sqlString = "SELECT * FROM [" + openFileDialog.SafeFileName.Replace("]", "]]") + "]";
                    
                    OleDbConnection cn = new OleDbConnection(conString);
                    OleDbCommand cmd = new OleDbCommand(sqlString, cn);
                    OleDbDataAdapter da = new OleDbDataAdapter(cmd);
                    // The file is read into a new table, which replaces the current one only once
                    // Fill has succeeded.
                    DataTable table = new DataTable();
                    // These columns take their default type, string, so the Field<string> calls
                    // below can read them; Fill matches file headers to them by name, so a listed
                    // column absent from the file stays null in every row.
                    table.Columns.AddRange(new DataColumn[] { new DataColumn("nom"),
                                                                        new DataColumn("tel"),
                                                                        new DataColumn("fax"),
                                                                        new DataColumn("dep"),
                                                                        new DataColumn("region"),
                                                                        new DataColumn("pays"),
                                                                        new DataColumn("activite"), } );
                    // The inner try only guarantees the connection is closed; the exception itself
                    // still reaches the outer catch before tableCompteur is replaced.
                    try
                    {
                        cn.Open();
                        da.Fill(table);
                    }
                    finally
                    {
                        cn.Close();
                    }
                    tableCompteur = table;

                    // Index 0 is the choice for which refresh_Click applies no nom, tel or fax
                    // filter and the SelectionChanged handlers below disable the matching list
                    // box.
                    nom.SelectedIndex = 0;
                    tel.SelectedIndex = 0;
                    fax.SelectedIndex = 0;
                    pays.SelectedIndex = 0;
                    departement.SelectedIndex = 0;
                    region.SelectedIndex = 0;
                    activite.SelectedIndex = 0;
                    //PAYS
                    var listpays = from r in tableCompteur.AsEnumerable()
                                  group r by r.Field<string>("pays") into p
                                  select p.Key;
                    // Grouping yields each distinct pays once, in order of first appearance;
                    // unlike the other three lists this one is not sorted.
                    listPays.Items.Clear();
                    foreach (var item in listpays)
                    {
                        ListBoxItem listBoxItem = new ListBoxItem();
                        // Empty cells come back as a null key; they are listed as "" and
                        // refresh_Click turns "" back into null when reading the selection.
                        if (item==null)
                            listBoxItem.Content = "";
                        else
                            listBoxItem.Content = item;
                        listPays.Items.Add(listBoxItem);
                    }
                    //DEP
                    var listdepartement = from r in tableCompteur.AsEnumerable()
                                   group r by r.Field<string>("dep") into d
                                   orderby d.Key
                                   select d.Key;
                    // Departments are grouped and sorted by key, so each value appears once in
                    // string order.
                    listDepartement.Items.Clear();
                    foreach (var item in listdepartement)
                    {
                        ListBoxItem listBoxItem = new ListBoxItem();
                        if (item == null)
                            listBoxItem.Content = "";
                        else
                            listBoxItem.Content = item;
                        listDepartement.Items.Add(listBoxItem);
                    }
                    //REGION
                    var listregion = from r in tableCompteur.AsEnumerable()
                                   group r by r.Field<string>("region") into reg
                                   orderby reg.Key
                                   select reg.Key;
                    listRegion.Items.Clear();
                    foreach (var item in listregion)
                    {
                        ListBoxItem listBoxItem = new ListBoxItem();
                        if (item == null)
                            listBoxItem.Content = "";
                        else
                            listBoxItem.Content = item;
                        listRegion.Items.Add(listBoxItem);
                    }
                    //activite

                    var listactivite = from r in tableCompteur.AsEnumerable()
                                     group r by r.Field<string>("activite")?.Trim() into a
                                     orderby a.Key
                                     select a.Key;
                    listActivite.Items.Clear();
                    foreach (var item in listactivite)
                    {
                        ListBoxItem listBoxItem = new ListBoxItem();
                        if (item == null)
                            listBoxItem.Content = "";
                        else
                            listBoxItem.Content = item;
                        listActivite.Items.Add(listBoxItem);
                    }
                    // Total number of rows read, before any filter.
                    labelCount.Content = tableCompteur.Rows.Count;
                }
            }
            catch (Exception err)
            {
                // Any failure while opening or reading is shown to the user and written to the
                // debug trace file; the window keeps the previous table and lists.
                System.Diagnostics.Debug.WriteLine(err);
                // Only the message is shown; the full exception with its stack is in the trace
                // file.
                MessageBox.Show(this, err.Message, "Compteur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a lazy query over all rows, narrows it with each active filter, and only
        /// evaluates it when counting; does nothing before a file is loaded.
        /// </summary>
        private void refresh_Click(object sender, RoutedEventArgs e)
        {
            if (tableCompteur != null)
            {
                // activite is trimmed the same way as when the list box was filled, so selected
                // values compare equal.
                var query = tableCompteur.AsEnumerable().Select(r => new
                {
                    nom = r.Field<string>("nom"),
                    tel = r.Field<string>("tel"),
                    fax = r.Field<string>("fax"),
                    dep = r.Field<string>("dep"),
                    reg = r.Field<string>("region"),
                    pay = r.Field<string>("pays"),
                    act = r.Field<string>("activite")?.Trim()
                }).AsEnumerable();
                // Index 1 keeps rows whose value is not "0", null included; index 2 keeps exactly
                // "0"; any other index adds no filter. With tel values "0", "01", null: index 1
                // keeps two rows, index 2 keeps one.
                switch (nom.SelectedIndex)
                {
                    case 1:
                        query = query.Where(row => row.nom != "0");
                        break;
                    case 2:
                        query = query.Where(row => row.nom == "0");
                        break;
                    default:
                        break;
                }
                switch (tel.SelectedIndex)
                {
                    case 1:
                        query = query.Where(row => row.tel != "0");
                        break;
                    case 2:
                        query = query.Where(row => row.tel == "0");
                        break;
                    default:
                        break;
                }
                switch (fax.SelectedIndex)
                {
                    case 1:
                        query = query.Where(row => row.fax != "0");
                        break;
                    case 2:
                        query = query.Where(row => row.fax == "0");
                        break;
                    default:
                        break;
                }
                // The list box state, set by departement_SelectionChanged, decides whether this
                // filter applies; the combo box index is not read here.
                if (listDepartement.IsEnabled == true)
                {
                    List<string> listdep = new List<string>();
                    foreach (ListBoxItem item in listDepartement.SelectedItems)
                    {
                        // "" stands for the empty cells shown in the list, so it maps back to
                        // null.
                        if (item.Content.ToString() == "")
                            listdep.Add(null);
                        else
                            listdep.Add(item.Content.ToString());
                    }

                    // The inner join keeps each row whose department equals any selected value,
                    // with null and "" both compared as "". If nothing is selected the join
                    // matches no row and the count becomes 0. The select rebuilds the same
                    // anonymous type so the result can be assigned back to query.
                    query = from items in query
                        join depItems in listdep                              
                        on (items.dep ?? "") equals (depItems ?? "")
                        select new { items.nom, items.tel, items.fax, items.dep, items.reg, items.pay, items.act };
                }
                // Same join as for departments, on the trimmed region column's selected values.
                if (listRegion.IsEnabled == true)
                {
                    List<string> listreg = new List<string>();
                    foreach (ListBoxItem item in listRegion.SelectedItems)
                    {
                        if (item.Content.ToString() == "")
                            listreg.Add(null);
                        else
                            listreg.Add(item.Content.ToString());
                    }
                    query = from items in query
                        join regItems in listreg                             
                        on (items.reg ?? "") equals (regItems ?? "")
                        select new { items.nom, items.tel, items.fax, items.dep, items.reg, items.pay, items.act };
                }
                // Same join on pays; rows keep their order from the earlier steps.
                if (listPays.IsEnabled == true)
                {
                    List<string> listpay = new List<string>();
                    foreach (ListBoxItem item in listPays.SelectedItems)
                    {
                        if (item.Content.ToString() == "")
                            listpay.Add(null);
                        else
                            listpay.Add(item.Content.ToString());
                    }
                    query = from items in query
                        join paysItems in listpay                             
                       on (items.pay ?? "") equals (paysItems ?? "")
                        select new { items.nom, items.tel, items.fax, items.dep, items.reg, items.pay, items.act };
                }
                // Compared values are already trimmed, as are the list box items built in
                // openCsvFile.
                if (listActivite.IsEnabled == true)
                {
                    List<string> listact = new List<string>();
                    foreach (ListBoxItem item in listActivite.SelectedItems)
                    {
                        if (item.Content.ToString() == "")
                            listact.Add(null);
                        else
                            listact.Add(item.Content.ToString());
                    }
                    query = from items in query
                        join actItems in listact                             
                        on (items.act ?? "") equals (actItems ?? "")
                        select new { items.nom, items.tel, items.fax, items.dep, items.reg, items.pay, items.act };
                }

                // Count enumerates the whole chain once; the filters above only run at this point.
                labelCount.Content = query.Count();


               
            }
        }

        /// <summary>
        /// Only index 1 enables the list box; any other index disables it, which makes
        /// refresh_Click skip the pays filter.
        /// </summary>
        private void pays_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (pays.SelectedIndex == 1)
                listPays.IsEnabled = true;
            else
                listPays.IsEnabled = false;                            
        }

        private void departement_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same rule as for pays: the department filter applies only while the list box is
            // enabled.
            if (departement.SelectedIndex == 1)
                listDepartement.IsEnabled = true;
            else
                listDepartement.IsEnabled = false; 
        }

        private void region_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 turns on the region filter; any other index turns it off.
            if (region.SelectedIndex == 1)
                listRegion.IsEnabled = true;
            else
                listRegion.IsEnabled = false; 
        }

        private void activite_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 turns on the activity filter; any other index turns it off.
            if (activite.SelectedIndex == 1)
                listActivite.IsEnabled = true;
            else
                listActivite.IsEnabled = false; 
        }

        private void quit(object sender, RoutedEventArgs e)
        {
            // Closing this window is the only exit path shown here.
            this.Close();
        }


        
    }
}
