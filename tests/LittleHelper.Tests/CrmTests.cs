/*
 * Tests CrmImport.Merge, which folds contact candidates grouped by email domain into the CRM
 * company list, and the email display of CRMEmployeeCheckItem. The Group helper builds a group,
 * and Merge returns two counts while its predicate decides whether a new company may be added.
 */
using System.Collections.ObjectModel;
using System.Linq;
using LittleHelper.Prompts;
using Xunit;

namespace LittleHelper.Tests
{
    public class CrmTests
    {
        private static CrmCompanyGroup Group(string domain, bool matched, params (string Name, string Email, bool Ticked)[] contacts)
        {
            // The company name is the first label of the domain, so "contoso.com" gives "contoso".
            var g = new CrmCompanyGroup { Domain = domain, IsMatched = matched, CompanyName = domain.Split('.')[0] };
            foreach (var c in contacts) g.Contacts.Add(new CrmContactCandidate { Name = c.Name, Email = c.Email, IsSelected = c.Ticked });
            return g;
        }

        [Fact]
        public void ImportedContactsJoinTheirDomainsCompanyOrANewOne()
        {
            // The known domain has padding and capitals, yet it still receives the matched group's
            // contacts, so the domain comparison trims and ignores case.
            var known = new CRMListInfo { CompanyName = "Northwind", EmailDomain = " Northwind.com.au " };
            var crm = new ObservableCollection<CRMListInfo> { known };
            var groups = new[] {
                Group("northwind.com.au", true, ("Ann Lee", "ann@northwind.com.au", true), ("Bob Ray", "bob@northwind.com.au", false)),
                Group("contoso.com", false, ("Cy Poe", "cy@contoso.com", true)),
                Group("fabrikam.com", false, ("Di Fox", "di@fabrikam.com", false)) };

            // Ann and Cy are added and Bob is unticked, which gives 2; fabrikam has no ticked
            // contact, so no company is made for it.
            Assert.Equal((2, 0), CrmImport.Merge(groups, crm, n => true));
            Assert.Equal("ann@northwind.com.au", Assert.Single(known.Employees).Email);
            // A new company is appended after the existing ones, under the group's name.
            Assert.Equal(new[] { "Northwind", "contoso" }, crm.Select(c => c.CompanyName));
            Assert.Equal(("contoso.com", "Cy Poe"), (crm[1].EmailDomain, crm[1].Employees.Single().Name));
        }

        [Fact]
        public void NewCompaniesStopAtTheFreeLimit()
        {
            var crm = new ObservableCollection<CRMListInfo> { new CRMListInfo(), new CRMListInfo(), new CRMListInfo { EmailDomain = "a.com" } };
            var groups = new[] { Group("a.com", true, ("A", "x@a.com", true)), Group("b.com", false, ("B", "y@b.com", true)) };

            Assert.Equal((1, 1), CrmImport.Merge(groups, crm, n => n < 3));
            Assert.Equal(3, crm.Count);
        }

        [Theory]
        [InlineData("ann@x.com", true, "ann@x.com")]
        [InlineData("   ", false, "(no email)")]
        public void BlankAddressesAreLeftOutAndShownAsMissing(string email, bool sent, string shown)
        {
            var item = new CRMEmployeeCheckItem { Name = "Ann", Email = email };
            // An address of only spaces counts as having no email and is displayed as "(no
            // email)".
            Assert.Equal((sent, shown), (item.HasEmail, item.EmailDisplay));
        }
    }
}
