using PropertyChanged;

// The PropertyChanged weaver covers the models only (as Realm's weaver did): their properties raise
// PropertyChanged while the object is not in a realm. View models raise their own through SetProperty.
[assembly: FilterType(@"^solbeto\.Model\.")]
