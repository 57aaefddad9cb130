-- Main database, version 0: reference rows the score services rely on. Their IDs are the values of
-- ScoreIllustrateEnum (score_illustrate) and MedicalIndexIllustrateEnum (score_medicalIndex_illustrate).

INSERT INTO `score_illustrate` (`ID`, `Name`, `Introduce`, `CalculationPublicity`, `Notes`, `CreateTime`) VALUES
  (1, 'FAST', 'Stiffness-AST score', 'exp(-1.65 + 1.07*ln(LSM) + 2.66e-8*CAP^3 - 63.3/AST) / (1 + exp(...))', NULL, UTC_TIMESTAMP()),
  (2, 'aMAP', 'aMAP hepatocellular carcinoma risk score', '(0.06*age + 0.89*sex + 0.48*(0.66*log10(TBIL) - 0.085*ALB) - 0.01*PLT + 7.4) / 14.77 * 100', NULL, UTC_TIMESTAMP()),
  (3, 'FIB-4', 'Fibrosis-4 index', 'age*AST / (PLT*sqrt(ALT))', NULL, UTC_TIMESTAMP()),
  (4, 'Agile 3+', 'Agile 3+ advanced fibrosis score', 'logit = -3.92368 + 2.29714*ln(LSM) - 0.00902*PLT - 0.98633*ALT/AST + 1.08636*DM - 0.38581*sex + 0.03018*age', NULL, UTC_TIMESTAMP()),
  (5, 'Agile 4', 'Agile 4 cirrhosis score', 'logit = 7.50139 - 15.42498/sqrt(LSM) - 0.01378*PLT - 1.41149*ALT/AST - 0.53281*sex + 0.41741*DM', NULL, UTC_TIMESTAMP());

INSERT INTO `score_medicalIndex_illustrate` (`ID`, `Name`, `Introduce`, `Unit`, `Notes`, `CreateTime`) VALUES
  (1, 'AST', 'Aspartate aminotransferase', 'U/L', NULL, UTC_TIMESTAMP()),
  (2, 'ALT', 'Alanine aminotransferase', 'U/L', NULL, UTC_TIMESTAMP()),
  (3, 'PLT', 'Platelet count', '10^9/L', NULL, UTC_TIMESTAMP()),
  (4, 'TBIL', 'Total bilirubin', 'umol/L', NULL, UTC_TIMESTAMP()),
  (5, 'ALB', 'Albumin', 'g/L', NULL, UTC_TIMESTAMP());
