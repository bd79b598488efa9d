-- Schema of the live-curve store that 曲线动态处理器 writes and reads (src/曲线动态处理器.cs):
-- one row per spot and 480-frame batch, its satellite and plain readouts as raw float blobs.
CREATE DATABASE IF NOT EXISTS ralmera;
CREATE TABLE IF NOT EXISTS ralmera.cruvedata (
    id INT AUTO_INCREMENT PRIMARY KEY,
    nrow INT NOT NULL,
    ncol INT NOT NULL,
    saveIndex INT NOT NULL,
    sat MEDIUMBLOB NOT NULL,
    plain MEDIUMBLOB NOT NULL,
    INDEX spot (nrow, ncol, saveIndex)
);
