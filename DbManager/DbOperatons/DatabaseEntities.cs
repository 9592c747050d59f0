/*
 * Builds the EF Core context over PostgreSQL. Every public constructor and the two factories end
 * in one private constructor, which stores a connection string, a command timeout and the
 * lazy-loading flag. EF Core later passes those fields to Npgsql in OnConfiguring and turns on
 * lazy-loading proxies there. OnModelCreating then declares the relationships among the entity
 * classes in the other files. EnsureSchema goes through the same constructor path to create the
 * database.
 */
using System;
using Common.Helper;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace DbManager.DbOperatons
{
    // The EF Core context (PostgreSQL). The schema is this model: EnsureSchema / Database.EnsureCreated().
    public partial class DatabaseEntities : DbContext
    {
        /// <summary>
        /// Set only by the private constructor and read in OnConfiguring. When it is null,
        /// UseNpgsql is registered without a connection string, so nothing can connect until one is
        /// supplied to the context.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Seconds allowed per command, handed to the provider in OnConfiguring. The CommandTimeout
        /// property can replace it on a single instance.
        /// </summary>
        private readonly int _commandTimeout;

        // Events.Timestamp is a local DateTime stored as "timestamp without time zone".
        static DatabaseEntities()
        {
            // The static constructor runs once, before the first instance is made or any static
            // member such as BackOffice or EnsureSchema is used, so the switch is set before this
            // class hands Npgsql any DateTime. With it on, Npgsql and its EF provider keep their
            // older mapping: DateTime defaults to timestamp without time zone, and values of any
            // Kind are accepted without conversion to UTC.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        // BO database from the settings; lazyLoading switches navigation lazy loading on/off.
        public DatabaseEntities(bool lazyLoading = true, int commandTimeout = 180)
            : this(AppSettings.Get("BoConnectionString"), commandTimeout, lazyLoading)
        {
        }

        // address may be "host" or "host:port".
        public DatabaseEntities(bool lazyLoading, int commandTimeout, string address, string dbName, string user, string password)
            : this(new NpgsqlConnectionStringBuilder { Host = address, Database = dbName, Username = user, Password = password }.ConnectionString,
                   commandTimeout, lazyLoading)
        {
        }

        // Uses the given connection string; without one, the BO or HO string from the settings.
        public DatabaseEntities(string mappingName, string override_connection_string, bool isBackoffice)
            : this(string.IsNullOrEmpty(override_connection_string)
                       ? AppSettings.Get(isBackoffice ? "BoConnectionString" : "HoConnectionString")
                       : override_connection_string, 180, true)
        {
        }

        /// <summary>
        /// All construction ends here. Only the two public constructors with a commandTimeout
        /// parameter let a caller choose a value other than 180.
        /// </summary>
        private DatabaseEntities(string connectionString, int commandTimeout, bool lazyLoading)
        {
            _connectionString = connectionString;
            _commandTimeout = commandTimeout;
            // The fields are assigned first because reading ChangeTracker initializes the context,
            // which runs OnConfiguring and reads them. The flag only stops proxies from loading;
            // proxies are still created, since UseLazyLoadingProxies is applied whatever its
            // value.
            ChangeTracker.LazyLoadingEnabled = lazyLoading;
        }

        public static DatabaseEntities BackOffice() => new DatabaseEntities(true, 180);

        // The head office's connections never enlist in an ambient System.Transactions transaction: a scope then
        // covers the branch connection alone and needs no distributed (prepared) transaction.
        public static DatabaseEntities HeadOffice() =>
            new DatabaseEntities(null, new NpgsqlConnectionStringBuilder(AppSettings.Get("HoConnectionString")) { Enlist = false }.ConnectionString, false);

        // Creates the database and its tables when they are missing.
        public static void EnsureSchema(string connectionString)
        {
            // A null or empty connectionString falls through the constructor to the back-office
            // setting, because isBackoffice is true. The using block disposes the context once the
            // check is done.
            using (var db = new DatabaseEntities(null, connectionString, true))
            {
                // EnsureCreated creates the database and schema when the database is absent, and
                // creates the tables when it exists but is empty. It returns false and changes
                // nothing when tables already exist, so entities or columns added to the model
                // later are not created there.
                db.Database.EnsureCreated();
            }
        }

        /// <summary>
        /// Works on this instance only. On a context from the parameterless constructor, the getter
        /// returns the 180 given in OnConfiguring until a setter call replaces it.
        /// </summary>
        public int? CommandTimeout
        {
            get => Database.GetCommandTimeout();
            set => Database.SetCommandTimeout(value);
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The string is null only when the value that reached the private constructor was
            // null. The provider is still registered, so the model can be built.
            if (_connectionString == null)
                optionsBuilder.UseNpgsql(o => o.CommandTimeout(_commandTimeout));
            else
                optionsBuilder.UseNpgsql(_connectionString, o => o.CommandTimeout(_commandTimeout));
            // Proxies subclass each entity and override its virtual navigations, which is why
            // every navigation in the entity classes is virtual. This method comes from the
            // Microsoft.EntityFrameworkCore.Proxies package.
            optionsBuilder.UseLazyLoadingProxies();
        }

        /// <summary>
        /// Each DbSet maps a table named after its property. Types reached only through navigations
        /// or configured in OnModelCreating, such as ItemMainGroups, ItemSubGroups and the Groups,
        /// Customers and SellPromo server maps, are in the model too. They have no DbSet here and
        /// take their table names from their class names.
        /// </summary>
        public DbSet<AccountingAccounts> AccountingAccounts { get; set; }
        public DbSet<AccountingLeadgerEntry> AccountingLeadgerEntry { get; set; }
        public DbSet<Balances> Balances { get; set; }
        public DbSet<BalancesTextList> BalancesTextList { get; set; }
        public DbSet<Barcodes> Barcodes { get; set; }
        public DbSet<BillOfMaterials> BillOfMaterials { get; set; }
        public DbSet<CashBarrier> CashBarrier { get; set; }
        public DbSet<CashCategories> CashCategories { get; set; }
        public DbSet<CashOperations> CashOperations { get; set; }
        public DbSet<Coupons> Coupons { get; set; }
        public DbSet<Customers> Customers { get; set; }
        public DbSet<Departments> Departments { get; set; }
        public DbSet<DocumentLines> DocumentLines { get; set; }
        public DbSet<Documents> Documents { get; set; }
        public DbSet<GiftCards> GiftCards { get; set; }
        public DbSet<GroupLines> GroupLines { get; set; }
        public DbSet<Groups> Groups { get; set; }
        public DbSet<ItemLeadgerEntry> ItemLeadgerEntry { get; set; }
        public DbSet<ItemLotsAndExpirations> ItemLotsAndExpirations { get; set; }
        public DbSet<ItemPriceHistory> ItemPriceHistory { get; set; }
        public DbSet<Items> Items { get; set; }
        public DbSet<ItemsCategories> ItemsCategories { get; set; }
        public DbSet<ItemsCost> ItemsCost { get; set; }
        public DbSet<ItemStocks> ItemStocks { get; set; }
        public DbSet<ItemValueLeadgerEntry> ItemValueLeadgerEntry { get; set; }
        public DbSet<ItemValueStocks> ItemValueStocks { get; set; }
        public DbSet<ItemVariant> ItemVariant { get; set; }
        public DbSet<ItemVariantLine> ItemVariantLine { get; set; }
        public DbSet<MeatControl> MeatControl { get; set; }
        public DbSet<OtherLocations> OtherLocations { get; set; }
        public DbSet<PaymentMethods> PaymentMethods { get; set; }
        public DbSet<PaymentTypes> PaymentTypes { get; set; }
        public DbSet<PLUTable> PLUTable { get; set; }
        public DbSet<PointFidelityLeadgerEntry> PointFidelityLeadgerEntry { get; set; }
        public DbSet<PriceGroups> PriceGroups { get; set; }
        public DbSet<PriceTable> PriceTable { get; set; }
        public DbSet<Rates> Rates { get; set; }
        public DbSet<RestaurantFormats> RestaurantFormats { get; set; }
        public DbSet<SellPromo> SellPromo { get; set; }
        public DbSet<SellPromoDiscount> SellPromoDiscount { get; set; }
        public DbSet<SellPromoExtraPoint> SellPromoExtraPoint { get; set; }
        public DbSet<SellPromoTakeBuy> SellPromoTakeBuy { get; set; }
        public DbSet<SellPromoTrigger> SellPromoTrigger { get; set; }
        public DbSet<ServerConfig> ServerConfig { get; set; }
        public DbSet<ServerSlave> ServerSlave { get; set; }
        public DbSet<Suppliers> Suppliers { get; set; }
        public DbSet<SuppliersReference> SuppliersReference { get; set; }
        public DbSet<TicketsType> TicketsType { get; set; }
        public DbSet<Users> Users { get; set; }
        public DbSet<VAT> VAT { get; set; }
        public DbSet<Warehouses> Warehouses { get; set; }
        // Branch maps (which master rows go to which ServerSlave).
        public DbSet<DepartmentsServerMap> DepartmentsServerMap { get; set; }
        public DbSet<ItemsServerMap> ItemsServerMap { get; set; }
        public DbSet<PriceGroupServerMap> PriceGroupServerMap { get; set; }
        public DbSet<SuppliersServerMap> SuppliersServerMap { get; set; }
        public DbSet<VatServerMap> VatServerMap { get; set; }
        public DbSet<WarehousesServerMap> WarehousesServerMap { get; set; }

        // Every navigation is paired with its key column explicitly (the names do not follow EF conventions).
        protected override void OnModelCreating(ModelBuilder m)
        {
            // Documents has two navigations to Warehouses, and DocumentLines has two to Documents
            // and two to ItemVariantLine, so convention alone could not pair them with their keys.
            // WithMany() with no argument gives the principal no back collection.
            m.Entity<Documents>(e =>
            {
                e.HasOne(d => d.Customers).WithMany().HasForeignKey(d => d.CustomerId);
                e.HasOne(d => d.Suppliers).WithMany().HasForeignKey(d => d.SupplierId);
                e.HasOne(d => d.Warehouses).WithMany().HasForeignKey(d => d.WarehouseId);
                e.HasOne(d => d.Warehouses1).WithMany().HasForeignKey(d => d.WarehouseDestinationID);
                e.HasOne(d => d.OtherLocations).WithMany().HasForeignKey(d => d.OtherLocationID);
                // PaymentType is the nullable key column itself; PaymentTypes is the navigation.
                e.HasOne(d => d.PaymentTypes).WithMany().HasForeignKey(d => d.PaymentType);
                e.HasOne(d => d.LoggedUser).WithMany().HasForeignKey(d => d.LoggedUserID);
                // A document owns its lines, cash operations and weighings.
                e.HasMany(d => d.DocumentLines).WithOne(l => l.Documents).HasForeignKey(l => l.DocumentId).OnDelete(DeleteBehavior.Cascade);
                // With Cascade, removing a Document removes its tracked children too, and
                // EnsureCreated gives these foreign keys ON DELETE CASCADE.
                e.HasMany(d => d.CashOperations).WithOne().HasForeignKey(c => c.DocumentID).OnDelete(DeleteBehavior.Cascade);
                e.HasMany(d => d.MeatControl).WithOne().HasForeignKey(c => c.DocumentId).OnDelete(DeleteBehavior.Cascade);
                // No OnDelete is given and DocumentsID is nullable, so EF uses ClientSetNull.
                // Deleting a document clears DocumentsID on its tracked rates, and the database
                // key gets no cascade.
                e.HasMany(d => d.Rates).WithOne(r => r.Documents).HasForeignKey(r => r.DocumentsID);
            });
            m.Entity<DocumentLines>(e =>
            {
                // RefDocId points a line at a second document, apart from its owning DocumentId.
                // Documents1 has no inverse, so these links never appear in
                // Documents.DocumentLines.
                e.HasOne(l => l.Documents1).WithMany().HasForeignKey(l => l.RefDocId);
                e.HasOne(l => l.Items).WithMany().HasForeignKey(l => l.ItemId);
                e.HasOne(l => l.Customers).WithMany().HasForeignKey(l => l.CustomerID);
                e.HasOne(l => l.CashBarrier).WithMany().HasForeignKey(l => l.CashId);
                e.HasOne(l => l.SuppliersReference).WithMany().HasForeignKey(l => l.ReferenceId);
                e.HasOne(l => l.TicketsType).WithMany().HasForeignKey(l => l.TicketsTypeID);
                // Variant1 and Variant2 key into ItemVariantLine rows, not ItemVariant headers.
                // The two navigations differ only in their key column.
                e.HasOne(l => l.ItemVariantLine).WithMany().HasForeignKey(l => l.Variant1);
                e.HasOne(l => l.ItemVariantLine1).WithMany().HasForeignKey(l => l.Variant2);
            });
            m.Entity<CashOperations>().HasOne(c => c.CashBarrier).WithMany().HasForeignKey(c => c.CashID);
            m.Entity<Items>(e =>
            {
                // VAT is the key column and VAT1 the navigation. VAT is a non-nullable long, so
                // the relationship is required, and with no OnDelete it defaults to cascade
                // delete.
                e.HasOne(i => i.VAT1).WithMany().HasForeignKey(i => i.VAT);
                e.HasOne(i => i.MainGroups).WithMany().HasForeignKey(i => i.MainGroupsID);
                e.HasOne(i => i.SubGroups).WithMany().HasForeignKey(i => i.SubGroupsID);
                // Every child below except BillOfMaterials has no navigation back to Items. Those
                // whose item key is a non-nullable long (Barcodes, PLUTable, PriceTable,
                // SuppliersReference and the sell-promo rows) are required relationships.
                e.HasMany(i => i.Barcodes).WithOne().HasForeignKey(b => b.ItemId);
                e.HasMany(i => i.BillOfMaterials).WithOne(b => b.Items).HasForeignKey(b => b.ItemId);
                e.HasMany(i => i.ItemsServerMap).WithOne().HasForeignKey(s => s.ItemsID);
                e.HasMany(i => i.PLUTable).WithOne().HasForeignKey(p => p.ItemID);
                e.HasMany(i => i.PriceTable).WithOne().HasForeignKey(p => p.ItemID);
                // Each sell-promo detail row has two required parents: Items through ID_Item here,
                // and SellPromo through ID_SellPromo below, where its SellPromo navigation is
                // paired.
                e.HasMany(i => i.SellPromoDiscount).WithOne().HasForeignKey(p => p.ID_Item);
                e.HasMany(i => i.SellPromoExtraPoint).WithOne().HasForeignKey(p => p.ID_Item);
                e.HasMany(i => i.SellPromoTakeBuy).WithOne().HasForeignKey(p => p.ID_Item);
                e.HasMany(i => i.SellPromoTrigger).WithOne().HasForeignKey(p => p.ID_Item);
                e.HasMany(i => i.SuppliersReference).WithOne().HasForeignKey(s => s.Item);
            });
            m.Entity<ItemSubGroups>().HasOne(s => s.MainGroups).WithMany().HasForeignKey(s => s.MainGroupsID);
            m.Entity<PLUTable>().HasOne(p => p.Balances).WithMany().HasForeignKey(p => p.BalanceID);
            m.Entity<SellPromo>(e =>
            {
                // This pairs each detail's SellPromo navigation with ID_SellPromo, so the
                // collection on SellPromo and the navigation on the detail are the two ends of one
                // relationship.
                e.HasMany(p => p.SellPromoDiscount).WithOne(d => d.SellPromo).HasForeignKey(d => d.ID_SellPromo);
                e.HasMany(p => p.SellPromoExtraPoint).WithOne(d => d.SellPromo).HasForeignKey(d => d.ID_SellPromo);
                e.HasMany(p => p.SellPromoTakeBuy).WithOne(d => d.SellPromo).HasForeignKey(d => d.ID_SellPromo);
                e.HasMany(p => p.SellPromoTrigger).WithOne(d => d.SellPromo).HasForeignKey(d => d.ID_SellPromo);
                e.HasMany(p => p.SellPromoServerMap).WithOne().HasForeignKey(s => s.SellPromoID);
            });
            m.Entity<ItemVariant>().HasMany(v => v.ItemVariantLine).WithOne().HasForeignKey(l => l.ItemVariantID);
            m.Entity<Groups>(e =>
            {
                e.HasMany(g => g.GroupLines).WithOne().HasForeignKey(l => l.GroupsID);
                e.HasMany(g => g.GroupsServerMap).WithOne().HasForeignKey(s => s.GroupsID);
            });
            // ItemLeadgerEntry, ItemStocks and ItemValueLeadgerEntry each get a navigation to
            // Items, with no inverse collection on Items.
            m.Entity<ItemLeadgerEntry>().HasOne(l => l.Items).WithMany().HasForeignKey(l => l.ItemId);
            m.Entity<ItemStocks>().HasOne(s => s.Items).WithMany().HasForeignKey(s => s.ItemId);
            m.Entity<ItemValueLeadgerEntry>(e =>
            {
                e.HasOne(l => l.DocumentLines).WithMany().HasForeignKey(l => l.DocumentLineId);
                e.HasOne(l => l.Items).WithMany().HasForeignKey(l => l.ItemId);
                e.HasOne(l => l.Warehouses).WithMany().HasForeignKey(l => l.WarehouseId);
            });
            // Each collection is the inverse of the dependent's AccountingAccounts navigation.
            // Suppliers, VAT and Warehouses key it through SubAccountingAccount, and Customers
            // through AccountingAccountID.
            m.Entity<AccountingAccounts>(e =>
            {
                e.HasMany(a => a.Customers).WithOne(c => c.AccountingAccounts).HasForeignKey(c => c.AccountingAccountID);
                e.HasMany(a => a.Suppliers).WithOne(s => s.AccountingAccounts).HasForeignKey(s => s.SubAccountingAccount);
                e.HasMany(a => a.VAT).WithOne(v => v.AccountingAccounts).HasForeignKey(v => v.SubAccountingAccount);
                e.HasMany(a => a.Warehouses).WithOne(w => w.AccountingAccounts).HasForeignKey(w => w.SubAccountingAccount);
            });
            // OtherLocations rows can hang off a customer (CustID) or a supplier (SuppID) through
            // two separate relationships. Documents.OtherLocationID points into the same table.
            m.Entity<Customers>(e =>
            {
                e.HasMany(c => c.OtherLocations).WithOne().HasForeignKey(o => o.CustID);
                e.HasMany(c => c.CustomersServerMap).WithOne().HasForeignKey(s => s.CustomersID);
            });
            m.Entity<Suppliers>(e =>
            {
                e.HasMany(s => s.OtherLocations).WithOne().HasForeignKey(o => o.SuppID);
                e.HasMany(s => s.SuppliersServerMap).WithOne().HasForeignKey(s => s.SuppliersID);
            });
            m.Entity<Warehouses>().HasMany(w => w.WarehousesServerMap).WithOne().HasForeignKey(s => s.WarehousesID);
            m.Entity<CashBarrier>().HasOne(c => c.Warehouses).WithMany().HasForeignKey(c => c.Warehouse);
            m.Entity<Balances>(e =>
            {
                e.HasOne(b => b.Warehouses).WithMany().HasForeignKey(b => b.WarehouseID);
                e.HasMany(b => b.BalancesTextList).WithOne().HasForeignKey(t => t.BalancesID);
            });
            // From here to the end, each master table's ServerMap collection is hung on its key
            // column. The map entities get no back navigation.
            m.Entity<VAT>().HasMany(v => v.VatServerMap).WithOne().HasForeignKey(s => s.VATID);
            m.Entity<PriceGroups>().HasMany(p => p.PriceGroupServerMap).WithOne().HasForeignKey(s => s.PriceGroupsID);
            m.Entity<PaymentMethods>().HasMany(p => p.PaymentMethodsServerMap).WithOne().HasForeignKey(s => s.PaymentMethodsID);
            m.Entity<PaymentTypes>().HasMany(p => p.PaymentTypesServerMap).WithOne().HasForeignKey(s => s.PaymentTypesID);
            m.Entity<CashCategories>().HasMany(c => c.CashCategoriesServerMap).WithOne().HasForeignKey(s => s.CashCategoriesID);
            m.Entity<Departments>().HasMany(d => d.DepartmentsServerMap).WithOne().HasForeignKey(s => s.DepartmentsID);
            m.Entity<TicketsType>().HasMany(t => t.TicketsTypeServerMap).WithOne().HasForeignKey(s => s.TicketsTypeID);
            m.Entity<Users>().HasMany(u => u.UsersServerMap).WithOne().HasForeignKey(s => s.UsersID);
        }
    }
}
