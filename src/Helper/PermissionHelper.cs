using System;
using solbeto.Model;

namespace solbeto.Helper
{
    // Classe selada que representa um auxiliar de permissão
    public sealed class PermissionHelper
    {
        // Campo estático somente leitura para a única instância da classe PermissionHelper
        // Inicialização lenta
        private static readonly Lazy<PermissionHelper> lazy = new Lazy<PermissionHelper>(() => new PermissionHelper());

        // Propriedade para acessar a única instância da classe PermissionHelper
        public static PermissionHelper Instance => lazy.Value;

        // Construtor privado para impedir a criação de instâncias fora da classe
        private PermissionHelper() {

        }

        // Campo que armazena os dados de permissão
        public PermissionData permission;

        // Método para definir os dados de permissão do funcionário
        public void SetPermission(Staff staff) {
            // Verificar se o funcionário não é nulo e tem tipo de emprego e permissões
            if (staff != null && staff.employment_type != null && staff.employment_type.permissions != null) {
                // Usar as permissões atribuídas ao funcionário
                permission = staff.employment_type.permissions;
            } else {
                // Usar as configurações de permissão padrão
                permission = new PermissionData();
            }
        }
    }
}
