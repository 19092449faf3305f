using System.Collections.Generic;
using System.ComponentModel;
using solbeto.Model;
using Xunit;

namespace OBLAREX.Tests
{
    public class ModelNotificationTests
    {
        static List<string> Changes(INotifyPropertyChanged model)
        {
            var names = new List<string>();
            model.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            return names;
        }

        // The models are woven: a tax id typed into a new member notifies once (the member form's
        // taxpayer lookup waits on it); a property that raises by hand ([DoNotNotify]) is not
        // notified a second time.
        [Fact]
        public void ModelPropertiesNotifyOnce()
        {
            var member = new Member();
            var memberChanges = Changes(member);
            member.taxid = "1234567890121";
            Assert.Equal(new[] { nameof(Member.taxid) }, memberChanges);

            var district = new DistrictLatest();
            var districtChanges = Changes(district);
            district._id = "10";
            Assert.Equal(new[] { nameof(DistrictLatest._id) }, districtChanges);
        }
    }
}
