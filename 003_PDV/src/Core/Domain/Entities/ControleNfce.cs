/*
 * Tracks NFC-e numbering per environment: a series number, the last confirmed number for
 * production and for homologation, and an in-memory temporary counter for each. ObterProximoNumero
 * returns the temporary number while one is active, otherwise last plus one; IncrementarNumero
 * advances the confirmed number, and ResetarNumerosTemporarios drops the temporary state.
 * IncrementarNumero does not clear the temporary fields, so callers decide when to reset them.
 */
using System;

namespace PDV.Core.Domain.Entities
{
    public class ControleNfce
    {
        public int Id { get; set; } = 1;
        public int NumeroSerie { get; set; }
        public int NumeroUltimaProducao { get; set; }
        public int NumeroUltimaHomologacao { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Temporary counters start at last+1 on first use and then grow independently of the
        /// confirmed number; the matching flag says whether they are in effect.
        /// </summary>
        private int _numeroTemporarioProducao;
        private int _numeroTemporarioHomologacao;
        private bool _usandoNumeroTemporarioProducao = false;
        private bool _usandoNumeroTemporarioHomologacao = false;

        /// <summary>
        /// The property initializers already set Id and UpdatedAt; the constructor repeats them and
        /// starts the series at 1 and both last numbers at 0, so the first number offered is 1.
        /// </summary>
        public ControleNfce()
        {
            Id = 1;
            NumeroSerie = 1;
            NumeroUltimaProducao = 0;
            NumeroUltimaHomologacao = 0;
            UpdatedAt = DateTime.Now;
            _numeroTemporarioProducao = 0;
            _numeroTemporarioHomologacao = 0;
        }

        public int ObterProximoNumero(bool isProducao)
        {
            if (isProducao)
            {
                return _usandoNumeroTemporarioProducao
                    ? _numeroTemporarioProducao
                    : NumeroUltimaProducao + 1;
            }
            else
            {
                return _usandoNumeroTemporarioHomologacao
                    ? _numeroTemporarioHomologacao
                    : NumeroUltimaHomologacao + 1;
            }
        }

        public void IncrementarNumero(bool isProducao)
        {
            if (isProducao)
                NumeroUltimaProducao++;
            else
                NumeroUltimaHomologacao++;
            
            UpdatedAt = DateTime.Now;
        }

        /// <summary>
        /// Example: with NumeroUltimaProducao 10, the first call sets the temporary number to 11
        /// and ObterProximoNumero now returns 11; a second call makes it 12. UpdatedAt is not
        /// touched here.
        /// </summary>
        public void IncrementarNumeroTemporario(bool isProducao)
        {
            if (isProducao)
            {
                if (!_usandoNumeroTemporarioProducao)
                {
                    _numeroTemporarioProducao = NumeroUltimaProducao + 1;
                    _usandoNumeroTemporarioProducao = true;
                }
                else
                {
                    _numeroTemporarioProducao++;
                }
            }
            else
            {
                if (!_usandoNumeroTemporarioHomologacao)
                {
                    _numeroTemporarioHomologacao = NumeroUltimaHomologacao + 1;
                    _usandoNumeroTemporarioHomologacao = true;
                }
                else
                {
                    _numeroTemporarioHomologacao++;
                }
            }
        }

        public void ResetarNumerosTemporarios()
        {
            _numeroTemporarioProducao = 0;
            _numeroTemporarioHomologacao = 0;
            _usandoNumeroTemporarioProducao = false;
            _usandoNumeroTemporarioHomologacao = false;
        }

        /// <summary>
        /// Counts increments beyond the first: last 10 and temporary 12 gives 12 - 10 - 1 = 1; if
        /// IncrementarNumero ran meanwhile and last became 11, the result drops to 0.
        /// </summary>
        public int ObterQuantidadeIncrementosTemporarios(bool isProducao)
        {
            if (isProducao)
            {
                return _usandoNumeroTemporarioProducao
                    ? (_numeroTemporarioProducao - NumeroUltimaProducao - 1)
                    : 0;
            }
            else
            {
                return _usandoNumeroTemporarioHomologacao
                    ? (_numeroTemporarioHomologacao - NumeroUltimaHomologacao - 1)
                    : 0;
            }
        }

        public bool EstaUsandoNumeroTemporario(bool isProducao)
        {
            return isProducao ? _usandoNumeroTemporarioProducao : _usandoNumeroTemporarioHomologacao;
        }

        public void AtualizarSerie(int novaSerie)
        {
            // The series must be positive; zero or a negative value throws ArgumentException and
            // leaves NumeroSerie unchanged.
            if (novaSerie <= 0)
                throw new ArgumentException("Número de série deve ser maior que zero");

            NumeroSerie = novaSerie;
            UpdatedAt = DateTime.Now;
        }

        public void DefinirUltimoNumero(int numero, bool isProducao)
        {
            // Zero is allowed, which makes the next number 1; only negatives throw. Temporary
            // counters are not adjusted.
            if (numero < 0)
                throw new ArgumentException("Número não pode ser negativo");

            if (isProducao)
                NumeroUltimaProducao = numero;
            else
                NumeroUltimaHomologacao = numero;

            UpdatedAt = DateTime.Now;
        }

        public override string ToString()
        {
            var temporario = string.Empty;
            if (_usandoNumeroTemporarioProducao || _usandoNumeroTemporarioHomologacao)
            {
                temporario = " | [TEMP] ";
                if (_usandoNumeroTemporarioProducao)
                    temporario += $"Prod: {_numeroTemporarioProducao} ";
                if (_usandoNumeroTemporarioHomologacao)
                    temporario += $"Homolog: {_numeroTemporarioHomologacao} ";
            }

            return $"Série: {NumeroSerie} | Produção: {NumeroUltimaProducao} | Homologação: {NumeroUltimaHomologacao}{temporario}";
        }
    }
}
