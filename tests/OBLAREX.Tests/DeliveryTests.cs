using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using solbeto.Model;
using solbeto.Services;
using solbeto.ViewModels;
using Xunit;

namespace OBLAREX.Tests
{
    public class DeliveryTests
    {
        // A Thai address whose province is changed keeps no district or sub-district of the old
        // province.
        [Fact]
        public void DeliveryAddress_NewProvinceDropsTheOldDistrict()
        {
            // The proxy answers only LoadDistrictListAsync, with an empty list. Any other
            // repository call throws NotSupportedException, so a province change that reaches
            // other repository methods fails the test.
            var repository = DispatchProxy.Create<IShopsRepository, AddressRepository>();
            var vm = new DeliveryViewModel(repository);
            vm.ReceiverInformation = new ReceiverInformation
            {
                name = "Somchai",
                address = "1 Main Road",
                zipcode = "10110",
                country = new Country { _id = "5a8e9be55e843e9239e91b76" },
                province = new Province { _id = "bangkok", PROVINCE_NAME_EN = "Bangkok" },
                district = new District { _id = "watthana" },
                sub_district = new SubDistrict { _id = "khlong-toei-nuea" },
            };

            // Setting SelectedProvince must do more than replace the province. The district and
            // sub-district chosen under Bangkok have to be cleared.
            vm.SelectedProvince = new Province { _id = "chiang-mai", PROVINCE_NAME_EN = "Chiang Mai" };

            Assert.Equal("chiang-mai", vm.ReceiverInformation.province._id);
            Assert.Null(vm.ReceiverInformation.district);
            Assert.Null(vm.ReceiverInformation.sub_district);
        }

        public class AddressRepository : DispatchProxy
        {
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                if (targetMethod.Name != nameof(IShopsRepository.LoadDistrictListAsync)) throw new NotSupportedException(targetMethod.Name);
                return Task.FromResult(new List<District>());
            }
        }
    }
}
